namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Http;
	using System.Text;

	/// <summary>
	/// A small HTTP client over one base address that accepts the controller's self-signed certificate, keeps its
	/// cookies and remembers the last response. Failures go to onException and never throw to the caller.
	/// </summary>
	public class SOLNOTECHttp : IDisposable
	{
		/// <summary>
		/// The method to invoke when this client is about to do something.
		/// </summary>
		public Action<string> onConsole;

		/// <summary>
		/// The method to invoke when a request fails.
		/// </summary>
		public Action<string, Exception> onException;

		private readonly HttpClientHandler handler;

		private HttpClient client;

		private string content = string.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="SOLNOTECHttp"/> class.
		/// </summary>
		/// <param name="useCookies">True to send and keep cookies.</param>
		public SOLNOTECHttp(bool useCookies)
		{
			handler = new HttpClientHandler
			{
				UseCookies = useCookies,
				CookieContainer = new CookieContainer(),
				ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
			};
		}

		/// <summary>
		/// The last response, or null when nothing answered.
		/// </summary>
		public HttpResponseMessage Response { get; private set; }

		/// <summary>
		/// Points the client at <paramref name="baseUrl"/>.
		/// </summary>
		/// <returns>False for a URL that isn't an absolute http or https address.</returns>
		public bool Link(string baseUrl, int timeoutSeconds, string contentType)
		{
			onConsole?.Invoke(@"SOLNOTECHttp.Link(" + baseUrl);

			if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri uri) ||
				(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				return false;
			}

			client?.Dispose();
			client = new HttpClient(handler, false)
			{
				BaseAddress = uri,
				Timeout = TimeSpan.FromSeconds(timeoutSeconds)
			};
			client.DefaultRequestHeaders.Accept.ParseAdd(contentType);

			return true;
		}

		/// <summary>
		/// GETs <paramref name="path"/>, trying up to <paramref name="tries"/> times while nothing answers.
		/// </summary>
		/// <returns>The response body, empty when nothing answered.</returns>
		public string getString(string path, int tries)
		{
			return send(HttpMethod.Get, path, null, null, null, tries);
		}

		/// <summary>
		/// POSTs <paramref name="data"/> to <paramref name="path"/> with the extra <paramref name="headers"/>.
		/// </summary>
		/// <returns>The response body, empty when nothing answered.</returns>
		public string postString(string path, string data, IDictionary<string, string> headers, string contentType)
		{
			return send(HttpMethod.Post, path, data, headers, contentType, 1);
		}

		/// <summary>
		/// PUTs <paramref name="data"/> as JSON to <paramref name="path"/>.
		/// </summary>
		/// <returns>True for a success status.</returns>
		public bool putNoResponseContent(string path, string data, int tries)
		{
			send(HttpMethod.Put, path, data, null, @"application/json", tries);

			return Response?.IsSuccessStatusCode == true;
		}

		/// <summary>
		/// The body of the last response.
		/// </summary>
		public string getContentString()
		{
			return content;
		}

		/// <summary>
		/// Sets a header sent with every request; an empty value removes it.
		/// </summary>
		public void AddDefaultHeader(string name, string value)
		{
			client?.DefaultRequestHeaders.Remove(name);

			if (!string.IsNullOrEmpty(value))
			{
				client?.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
			}
		}

		public void AddCookie(string name, string value)
		{
			if (client != null)
			{
				handler.CookieContainer.Add(client.BaseAddress, new Cookie(name, value, @"/"));
			}
		}

		/// <summary>
		/// The cookies kept for the base address.
		/// </summary>
		public CookieCollection GetCookies()
		{
			return client == null ? new CookieCollection() : handler.CookieContainer.GetCookies(client.BaseAddress);
		}

		public void ClearCookies()
		{
			foreach (Cookie cookie in handler.CookieContainer.GetAllCookies())
			{
				cookie.Expired = true;
			}
		}

		/// <summary>
		/// Splits a Set-Cookie value, e.g. "A=b; Path=/" gives ("A", "b").
		/// </summary>
		public static KeyValuePair<string, string> SplitCookie(string value)
		{
			string pair = (value ?? string.Empty).Split(';')[0];
			int split = pair.IndexOf('=');

			return split < 0
				? new KeyValuePair<string, string>(pair.Trim(), string.Empty)
				: new KeyValuePair<string, string>(pair.Substring(0, split).Trim(), pair.Substring(split + 1).Trim());
		}

		public void Dispose()
		{
			client?.Dispose();
			handler.Dispose();
		}

		private string send(HttpMethod method, string path, string data, IDictionary<string, string> headers, string contentType, int tries)
		{
			onConsole?.Invoke(@"SOLNOTECHttp." + method + @"(" + path);

			Response = null;
			content = string.Empty;

			for (int i = 0; i < Math.Max(tries, 1) && client != null; i++)
			{
				try
				{
					using HttpRequestMessage request = new HttpRequestMessage(method, path);

					if (data != null)
					{
						request.Content = new StringContent(data, Encoding.UTF8, contentType);
					}

					foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
					{
						request.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}

					HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
					content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					Response = response;

					break;
				}
				catch (Exception e)
				{
					onException?.Invoke(@"SOLNOTECHttp." + method + @"(" + path, e);
				}
			}

			return content;
		}
	}
}
