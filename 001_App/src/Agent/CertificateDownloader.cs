/*
 * Fetches the certificate at the WssCertLocation setting into memory for GetCertificateBytes. A
 * failure whose message contains a given resource string is retried, ten attempts in all, five
 * seconds apart, and once those are used up the loop ends without logging. Any other failure is
 * logged, not thrown. Either way the previous bytes stay, which are null before any success.
 */
using System.Net;
using System.Threading;
using Common.Log;
using nj;

namespace Agent {
  internal class CertificateDownloader {
    private readonly WebClient _webClient;
    private byte[] _wssCertData;

    internal CertificateDownloader() {
      this._webClient = new WebClient();
    }

    internal byte[] GetCertificateBytes() {
      return this._wssCertData;
    }

    internal void DownloadWithRetry() {
      try {
        for (var i = 0; i < 10; i++) {
          try {
            this._wssCertData = this._webClient.DownloadData(SettingsStore.GetSettings().WssCertLocation);
            break;
          }
          catch (global::System.Exception ex) {
            if (ex.Message.Contains(ResourceStrings.BJ())) {
              Thread.Sleep(5000);
              continue;
            }
            throw;
          }
        }
      }
      catch (global::System.Exception ex) {
        Log.LogException(ex, ResourceStrings.Bj());
      }
    }
  }
}
