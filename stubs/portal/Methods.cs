// REST methods of the portal stand-in (see Portal.cs).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Portal
{
    partial class Server
    {
        Dictionary<string, Func<Dictionary<string, string>, JObject>> Methods()
        {
            return new Dictionary<string, Func<Dictionary<string, string>, JObject>>();
        }
    }
}
