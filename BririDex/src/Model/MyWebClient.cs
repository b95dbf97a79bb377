/*
 * WebClient whose requests time out after 5000 milliseconds.
 */
using System;
using System.Net;

namespace BririDex.Model
{
	internal class MyWebClient : WebClient
	{
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            request.Timeout = 5000;
            return request;
        }
	}
}
