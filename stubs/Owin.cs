// Stand-in for OWIN and Microsoft.AspNet.Identity.Owin, which no registry here serves: one context
// per request, kept in the request's Items, holding one object of each type.
using System.Collections.Generic;
using Microsoft.Owin;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        internal readonly Dictionary<string, object> Environment = new Dictionary<string, object>();
    }
}

namespace Microsoft.AspNet.Identity.Owin
{
    public static class OwinContextExtensions
    {
        public static T Get<T>(this OwinContext context)
        {
            object value;
            return context.Environment.TryGetValue(typeof(T).FullName, out value) ? (T)value : default(T);
        }

        public static void Set<T>(this OwinContext context, T value)
        {
            context.Environment[typeof(T).FullName] = value;
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            var owin = context.Items["owin.Context"] as OwinContext;
            if (owin == null)
            {
                context.Items["owin.Context"] = owin = new OwinContext();
            }
            return owin;
        }
    }
}
