// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin.Hosting and the Web API OWIN
// adapter), which the package registry here does not serve. WebApp.Start runs the startup class's
// Configuration, then serves the Web API configuration it was given with an HttpListener: each
// request goes through System.Web.Http's HttpServer and its answer is written back.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder { }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            ((Microsoft.Owin.Hosting.WebApp.AppBuilder)app).Configuration = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        internal class AppBuilder : global::Owin.IAppBuilder
        {
            public HttpConfiguration Configuration;
        }

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            return new Host(url.TrimEnd('/') + "/", new HttpServer(app.Configuration));
        }

        private class Host : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpMessageInvoker _server;

            public Host(string prefix, HttpServer server)
            {
                _server = new HttpMessageInvoker(server);
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                new Thread(Listen) { IsBackground = true }.Start();
            }

            private void Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    Task.Run(() => Serve(context));
                }
            }

            private void Serve(HttpListenerContext context)
            {
                // Only the method and URL reach the server here; request headers and body are
                // dropped, whereas the Web API OWIN adapter passes them on.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                using (HttpResponseMessage response = _server.SendAsync(request, CancellationToken.None).Result)
                {
                    // Only status, body and content type are written back; other response headers
                    // are not copied, unlike the OWIN host.
                    context.Response.StatusCode = (int)response.StatusCode;
                    byte[] body = response.Content == null ? new byte[0] : response.Content.ReadAsByteArrayAsync().Result;
                    if (response.Content != null && response.Content.Headers.ContentType != null)
                        context.Response.ContentType = response.Content.Headers.ContentType.ToString();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _server.Dispose();
            }
        }
    }
}
