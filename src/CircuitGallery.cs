/*
 * Sends a circuit's fields as a form to the gallery server's add endpoint. It returns the reply
 * body as text, both for a success and for an HTTP error status.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

namespace Circuit
{
	public class CircuitGallery
	{
		const string Server = "http://127.0.0.1:8080";
		
		public CircuitGallery ()
		{
		}
		
		
		// Submit circuit and return URL or error
		public string Submit(string username, string password, string localId, string data, string name, string descriptionMarkdown) {
			var parameters = new NameValueCollection();
			parameters["username"] = username;
			parameters["password"] = password;
			parameters["localId"] = localId;
			parameters["name"] = name;
			parameters["data"] = data;
			parameters["descriptionMarkdown"] = descriptionMarkdown;
			try {
				var webClient = new WebClient();
				// UploadValues posts the collection as a URL-encoded form, and the reply bytes are
				// decoded as UTF-8.
				var response = Encoding.UTF8.GetString(webClient.UploadValues(Server + "/Circuits/Add", parameters));
				return response;
			} catch (WebException ex) {
				var response = ex.Response as HttpWebResponse;
				// Only failures that carry an HTTP response become returned text. Failures with no
				// response, such as connection errors, are rethrown.
				if (response != null) {
					using (response)
					using (var reader = new StreamReader(response.GetResponseStream()))
						return reader.ReadToEnd();
				} else {
					throw;
				}
			}
		}
		
		
	}
}
