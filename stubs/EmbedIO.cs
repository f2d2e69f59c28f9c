// Stand-in for the EmbedIO web server library, which no registry here serves: only the members that src/ calls.
// System.Net.HttpListener does the HTTP work; modules see each request in the order they were added.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EmbedIO {
    /// <summary>
    /// Only Get and Post exist here; EmbedIO's HttpVerbs also has Any, Delete, Head, Options, Patch
    /// and Put.
    /// </summary>
    public enum HttpVerbs { Get, Post }

    public interface IHttpContext {
        HttpListenerRequest Request { get; }
        HttpListenerResponse Response { get; }
    }

    public interface IWebModule {
        // True when the module has answered the request.
        Task<bool> HandleAsync(IHttpContext context);
    }

    public class WebServer {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<IWebModule> modules = new List<IWebModule>();

        public WebServer(int port) {
            listener.Prefixes.Add($"http://*:{port}/");
        }

        public WebServer WithModule(IWebModule module) {
            modules.Add(module);
            return this;
        }

        public async Task RunAsync() {
            listener.Start();
            while (true) {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(new Context(context)));
            }
        }

        private async Task HandleAsync(Context context) {
            try {
                bool handled = false;
                foreach (IWebModule module in modules) {
                    if (handled = await module.HandleAsync(context))
                        break;
                }
                if (!handled)
                    await context.SendTextAsync(404, "Not Found");
            }
            catch (Exception ex) {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                await context.SendTextAsync(500, ex.Message);
            }
            finally {
                context.Response.Close();
            }
        }

        private class Context : IHttpContext {
            public Context(HttpListenerContext context) {
                Request = context.Request;
                Response = context.Response;
            }

            public HttpListenerRequest Request { get; }
            public HttpListenerResponse Response { get; }

            public Task SendTextAsync(int status, string text) {
                Response.StatusCode = status;
                return HttpContextExtensions.SendAsync(this, "text/plain", text);
            }
        }
    }

    public static class HttpContextExtensions {
        public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context) {
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                return await reader.ReadToEndAsync();
        }

        public static Task SendDataAsync(this IHttpContext context, object data) {
            return SendAsync(context, "application/json", JsonConvert.SerializeObject(data));
        }

        internal static Task SendAsync(IHttpContext context, string contentType, string text) {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            return context.Response.OutputStream.WriteAsync(body, 0, body.Length);
        }
    }
}

namespace EmbedIO.Routing {
    [AttributeUsage(AttributeTargets.Method)]
    public class RouteAttribute : Attribute {
        public RouteAttribute(HttpVerbs verb, string route) {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}

namespace EmbedIO.Cors {
    public class CorsModule : IWebModule {
        private readonly string baseRoute, origins, headers, methods;

        public CorsModule(string baseRoute, string origins, string headers, string methods) {
            this.baseRoute = baseRoute;
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public Task<bool> HandleAsync(IHttpContext context) {
            if (!context.Request.Url.AbsolutePath.StartsWith(baseRoute))
                return Task.FromResult(false);
            context.Response.Headers.Add("Access-Control-Allow-Origin", origins);
            if (context.Request.HttpMethod != "OPTIONS")
                return Task.FromResult(false);
            context.Response.Headers.Add("Access-Control-Allow-Headers", headers);
            context.Response.Headers.Add("Access-Control-Allow-Methods", methods);
            context.Response.StatusCode = 200;
            return Task.FromResult(true);
        }
    }
}

namespace EmbedIO.WebApi {
    using EmbedIO.Routing;

    public abstract class WebApiController {
        public IHttpContext HttpContext { get; internal set; }
    }

    public class WebApiModule : IWebModule {
        private readonly string baseRoute;
        private readonly Func<IHttpContext, object, Task> serializer;
        private readonly List<(Type Controller, MethodInfo Method, RouteAttribute Route)> routes =
            new List<(Type, MethodInfo, RouteAttribute)>();

        public WebApiModule(string baseRoute, Func<IHttpContext, object, Task> serializer) {
            this.baseRoute = baseRoute.TrimEnd('/');
            this.serializer = serializer;
        }

        public WebApiModule WithController<T>() where T : WebApiController, new() {
            foreach (MethodInfo method in typeof(T).GetMethods())
                foreach (RouteAttribute route in method.GetCustomAttributes<RouteAttribute>())
                    routes.Add((typeof(T), method, route));
            return this;
        }

        public async Task<bool> HandleAsync(IHttpContext context) {
            string path = context.Request.Url.AbsolutePath;
            // A route matches only as the exact text of base route plus route, with no {parameter}
            // segments, unlike EmbedIO, which parses route templates with parameters.
            var match = routes.FirstOrDefault(r => baseRoute + r.Route.Route == path
                && r.Route.Verb.ToString().ToUpperInvariant() == context.Request.HttpMethod);
            if (match.Method == null)
                return false;

            WebApiController controller = (WebApiController)Activator.CreateInstance(match.Controller);
            controller.HttpContext = context;
            // The method is invoked with no arguments, so controller methods can take no
            // parameters here, whereas EmbedIO binds route parameters to method arguments.
            object result = match.Method.Invoke(controller, null);
            if (result is Task task) {
                await task;
                result = task.GetType().GetProperty("Result")?.GetValue(task);
            }
            await serializer(context, result);
            return true;
        }
    }
}
