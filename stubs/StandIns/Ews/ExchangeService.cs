// Stand-in for the EWS managed API: the service; each server call is a JSON POST to {Url}/{Operation}
// with the bearer token and the mailbox acted on (see the O365 stand-in's Ews.cs for the other side).
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }
        public ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>Direct children of the folder, one page.</summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            var r = Call("FindFolders", parentFolderId.Mailbox, new JObject
            {
                ["ParentFolderId"] = parentFolderId.ToJson(), ["Offset"] = view.Offset, ["PageSize"] = view.PageSize
            });
            var res = new FindFoldersResults { MoreAvailable = (bool?)r["MoreAvailable"] ?? false, NextPageOffset = (int?)r["NextPageOffset"] };
            foreach (JObject f in r["Folders"]) res.Folders.Add(new Folder(this, f));
            return res;
        }

        /// <summary>Items of the folder, one page; each holds Id and Subject, typed by its ItemClass.</summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            var r = Call("FindItems", parentFolderId.Mailbox, new JObject
            {
                ["ParentFolderId"] = parentFolderId.ToJson(), ["Offset"] = view.Offset, ["PageSize"] = view.PageSize
            });
            var res = new FindItemsResults<Item> { MoreAvailable = (bool?)r["MoreAvailable"] ?? false, NextPageOffset = (int?)r["NextPageOffset"] };
            foreach (JObject i in r["Items"]) res.Items.Add(Item.FromServer(this, i));
            return res;
        }

        /// <summary>POSTs body (plus Mailbox) to {Url}/{operation}; returns the answer or throws as the real API would.</summary>
        internal JObject Call(string operation, Mailbox mailbox, JObject body)
        {
            body["Mailbox"] = mailbox?.Address ?? ImpersonatedUserId?.Id;
            // A null Url fails here with NullReferenceException; the real ExchangeService throws
            // ServiceLocalException asking for Url to be set.
            var req = (HttpWebRequest)WebRequest.Create(Url.ToString().TrimEnd('/') + "/" + operation);
            req.Method = "POST";
            req.ContentType = "application/json";
            if (Credentials is OAuthCredentials oauth) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + oauth.Token;
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None, Json.RoundTripDates));
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse r) { resp = r; }
            using (resp)
            {
                string text;
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
                if (resp.StatusCode == HttpStatusCode.OK) return Json.Parse(text);
                // A 401, like the other HTTP failures without an error code below, throws a plain
                // Exception; the real API throws ServiceRequestException.
                if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("The request failed. (401) Unauthorized.");
                JObject err = null;
                try { err = Json.Parse(text); } catch (JsonException) { }
                var code = (string)err?["ErrorCode"];
                if (code == null) throw new Exception($"The request failed. ({(int)resp.StatusCode}) {resp.StatusDescription}.");
                var message = (string)err["Message"] ?? code;
                // Codes missing from this enum become ErrorInvalidRequest; the real ServiceError
                // enum has far more codes, so the real exception carries the server's own code.
                if (!Enum.TryParse(code, out ServiceError e) || !Enum.IsDefined(typeof(ServiceError), e)) e = ServiceError.ErrorInvalidRequest;
                if (e == ServiceError.ErrorServerBusy) throw new ServerBusyException(message, (int?)err["BackOffMilliseconds"] ?? 0);
                throw new ServiceResponseException(e, message);
            }
        }
    }
}
