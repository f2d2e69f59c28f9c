// Stand-in for Microsoft.AspNet.WebApi.Cors, which no registry here serves: only the attribute that src/ uses.
// Here the CORS answer comes from EmbedIO's CorsModule (stubs/EmbedIO.cs).
using System;

namespace System.Web.Http.Cors {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EnableCorsAttribute : Attribute {
        public EnableCorsAttribute(string origins, string headers, string methods) {
        }
    }
}
