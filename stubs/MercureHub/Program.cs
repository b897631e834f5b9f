// Stand-in for the Mercure hub, the cloud channel that App.Data.AppSettings talks to. It answers
// the hub's two calls at any path on http://127.0.0.1:<port>/:
//   GET  ?topic=T[&topic=U...]                 subscribe: a server-sent event stream of every
//                                              update published to one of those topics from then on
//   POST form topic=T[&topic=U...]&data=D[&id=I][&type=E]
//                                              publish D to each subscriber of its topics; the
//                                              answer is the update's id
// A subscription needs "Authorization: Bearer <subscribe token>", a publication "Authorization:
// Bearer <publish token>" (the tokens given at start); anything else is refused with 401.
// Each subscription and publication is written to standard output.
// Start: mono MercureHub.exe --port <port> --publish-token <token> --subscribe-token <token>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace MercureHub
{
    internal static class Program
    {
        private static readonly List<Subscriber> Subscribers = new List<Subscriber>();
        private static string publishToken;
        private static string subscribeToken;

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            if (!options.TryGetValue("--port", out var port) || !options.TryGetValue("--publish-token", out publishToken) || !options.TryGetValue("--subscribe-token", out subscribeToken))
            {
                Console.Error.WriteLine("usage: MercureHub.exe --port <port> --publish-token <token> --subscribe-token <token>");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Mercure hub stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                if (request.HttpMethod == "GET")
                {
                    Subscribe(context);
                }
                else if (request.HttpMethod == "POST")
                {
                    Publish(context);
                }
                else
                {
                    Answer(context.Response, 405, "method not allowed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("request failed: " + ex.Message);
                context.Response.Abort();
            }
        }

        private static bool Authorized(HttpListenerRequest request, string token)
        {
            return string.Equals(request.Headers["Authorization"], "Bearer " + token, StringComparison.Ordinal);
        }

        private static void Subscribe(HttpListenerContext context)
        {
            var topics = context.Request.QueryString.GetValues("topic");
            if (!Authorized(context.Request, subscribeToken))
            {
                Answer(context.Response, 401, "unauthorized");
                return;
            }

            if (topics == null || topics.Length == 0)
            {
                Answer(context.Response, 400, "missing topic");
                return;
            }

            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.Headers["Cache-Control"] = "no-cache";
            response.SendChunked = true;
            var subscriber = new Subscriber(response, topics);
            // A comment line sends the headers at once, so the subscriber knows it is subscribed.
            subscriber.Write(":\n\n");
            lock (Subscribers)
            {
                Subscribers.Add(subscriber);
            }

            Console.WriteLine("subscribed: " + string.Join(" ", topics));
        }

        private static void Publish(HttpListenerContext context)
        {
            if (!Authorized(context.Request, publishToken))
            {
                Answer(context.Response, 401, "unauthorized");
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var form = body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new KeyValuePair<string, string>(WebUtility.UrlDecode(pair[0]), pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : string.Empty)).ToList();
            var topics = form.Where(field => field.Key == "topic").Select(field => field.Value).ToList();
            if (topics.Count == 0)
            {
                Answer(context.Response, 400, "missing topic");
                return;
            }

            var id = form.Where(field => field.Key == "id").Select(field => field.Value).FirstOrDefault() ?? "urn:uuid:" + Guid.NewGuid();
            var type = form.Where(field => field.Key == "type").Select(field => field.Value).FirstOrDefault();
            var data = form.Where(field => field.Key == "data").Select(field => field.Value).FirstOrDefault() ?? string.Empty;
            var text = new StringBuilder("id: " + id + "\n");
            if (!string.IsNullOrEmpty(type))
            {
                text.Append("event: " + type + "\n");
            }

            foreach (var line in data.Replace("\r\n", "\n").Split('\n'))
            {
                text.Append("data: " + line + "\n");
            }

            text.Append("\n");
            List<Subscriber> receivers;
            lock (Subscribers)
            {
                receivers = Subscribers.Where(subscriber => subscriber.Topics.Overlaps(topics)).ToList();
            }

            var delivered = receivers.Count(receiver => receiver.Write(text.ToString()));
            Console.WriteLine("published " + id + " to " + string.Join(" ", topics) + " (" + delivered + " subscribers): " + data);
            Answer(context.Response, 200, id);
        }

        private static void Answer(HttpListenerResponse response, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Subscriber
        {
            private readonly HttpListenerResponse response;

            public Subscriber(HttpListenerResponse response, IEnumerable<string> topics)
            {
                this.response = response;
                Topics = new HashSet<string>(topics);
            }

            public HashSet<string> Topics { get; }

            // Writes one event; a subscriber whose stream is gone is dropped.
            public bool Write(string text)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                try
                {
                    lock (this)
                    {
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        response.OutputStream.Flush();
                    }

                    return true;
                }
                catch (Exception)
                {
                    lock (Subscribers)
                    {
                        Subscribers.Remove(this);
                    }

                    response.Abort();
                    Console.WriteLine("unsubscribed: " + string.Join(" ", Topics));
                    return false;
                }
            }
        }
    }
}
