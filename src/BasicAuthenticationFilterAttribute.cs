using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace AmsServer
{
    /// <summary>Lets the request through only with Basic credentials of an active logon user; 401 otherwise.</summary>
    public class BasicAuthenticationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var creds = new Creds(actionContext.Request.Headers.Authorization);
            if (creds.Name == null || creds.Pass == null || !MainApi.ValidCredentials(creds.Name, creds.Pass))
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "invalid credentials");
        }
    }
}
