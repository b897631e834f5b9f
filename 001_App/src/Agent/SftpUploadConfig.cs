/*
 * Holds SFTP upload settings that map to JSON: host, target folder, integration and an untyped
 * list of uploads.
 */
using System.Collections;

namespace Agent {
    using Newtonsoft.Json;

    [JsonObject]
    internal class SftpUploadConfig {
        public SftpUploadConfig() {
            // Starting with an empty list means a new instance can be added to at once, but a JSON
            // null for "uploads" replaces the list with null.
            Uploads = new ArrayList();
        }

        private string _sftp_host;
        private string _target_folder;
        private string _integration;
        /// <summary>
        /// ArrayList is untyped, so readers must check and cast each element themselves.
        /// </summary>
        private ArrayList _uploads;

        [JsonProperty(PropertyName = "sftp_host")]
        public string SftpHost {
            get { return _sftp_host; }
            set { _sftp_host = value; }
        }

        [JsonProperty(PropertyName = "target_folder")]
        public string TargetFolder {
            get { return _target_folder; }
            set { _target_folder = value; }
        }

        [JsonProperty(PropertyName = "integration")]
        public string Integration {
            get { return _integration; }
            set { _integration = value; }
        }

        [JsonProperty(PropertyName = "uploads")]
        public ArrayList Uploads {
            get { return _uploads; }
            set { _uploads = value; }
        }
    }
}
