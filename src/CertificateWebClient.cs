/*
 * Web client that attaches the client certificates from Certificates.Collection to every request
 * it builds, so each call through it presents that set.
 */
using System;
using System.Net;

namespace Resto.Front.Api.SBPPlugin
{
    class CertificateWebClient:WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            // The base request is cast to HttpWebRequest because ClientCertificates is defined
            // only on that type.
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.ClientCertificates = Certificates.Collection;            

            return request;
        }
    }
}
