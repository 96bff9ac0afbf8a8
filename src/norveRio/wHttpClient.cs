using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace norveRio {
	/// <summary>
	/// One request and its answer. A status of 0 means no answer (no connection, timeout, or no
	/// request made).
	/// </summary>
	public class wHttpClientContext {
		/// <summary>
		/// Form text or JSON; null sends no body.
		/// </summary>
		public string? requestContent { get; set; }
		public string requestContentType { get; set; } = "application/x-www-form-urlencoded";
		/// <summary>
		/// Milliseconds.
		/// </summary>
		public int requestTimeout { get; set; } = 10000;
		readonly List<KeyValuePair<string, string>> requestHeaders = new();

		public HttpStatusCode responseStatusCode { get; set; }
		public byte[]? responseContentBytes { get; set; }
		internal Dictionary<string, string> responseHeaders = new(StringComparer.OrdinalIgnoreCase);
		internal readonly string path = "";

		public wHttpClientContext() {
		}

		/// <summary>
		/// A form request to path, given without its leading slash ("Manager/Register").
		/// </summary>
		public wHttpClientContext(string path, string content) {
			this.path = path;
			requestContent = content;
		}

		/// <summary>
		/// Success only for status 200.
		/// </summary>
		public wHttpClientResult result => new(responseStatusCode == HttpStatusCode.OK ? NetworkCredentialStatus.Success : NetworkCredentialStatus.Failure);
		public string resultString => Encoding.UTF8.GetString(responseContentBytes ?? []);

		public void addRequestHeader(string name, string value) {
			requestHeaders.Add(new(name, value));
		}

		/// <summary>
		/// First value of a response or content header, by name in any case; null when absent.
		/// </summary>
		public string? tryGetFirstResponseHeader(string name) {
			return responseHeaders.TryGetValue(name, out var value) ? value : null;
		}

		/// <summary>
		/// Sends the request to path over the domains; a non-null admin is the logged-in manager's
		/// __auth.
		/// </summary>
		internal async Task run(object? admin, wDomainSet domainSet, IReadOnlySet<HttpStatusCode> successStatus) {
			if (admin != null) {
				addRequestHeader("__auth", admin.ToString()!);
			}
			await wHttpClient.request("https", domainSet, "/" + path, successStatus, this).ConfigureAwait(false);
		}

		internal HttpRequestMessage createRequest(string url) {
			// Every request is a POST, with or without a body.
			var request = new HttpRequestMessage(HttpMethod.Post, url);
			foreach (var header in requestHeaders) {
				request.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}
			if (requestContent != null) {
				request.Content = new StringContent(requestContent, Encoding.UTF8);
				request.Content.Headers.ContentType = new MediaTypeHeaderValue(requestContentType) { CharSet = "utf-8" };
			}
			return request;
		}
	}

	public enum NetworkCredentialStatus { Success, Failure }

	public sealed record wHttpClientResult(NetworkCredentialStatus status);

	/// <summary>
	/// HTTP requests that never throw: the context carries the answer.
	/// </summary>
	public static class wHttpClient {
		static readonly HttpClient httpClient = new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

		/// <summary>
		/// One URL; without a context the timeout is a minute, for large bodies.
		/// </summary>
		public static async Task<wHttpClientContext> request(string url, wHttpClientContext? context = null) {
			context ??= new wHttpClientContext { requestTimeout = 60000 };
			await send(url, context).ConfigureAwait(false);
			return context;
		}

		/// <summary>
		/// Tries each domain, the last good one first, until one answers with a status in
		/// successStatus; that domain becomes lastDomain. Otherwise the context holds the last try.
		/// </summary>
		public static async Task<wHttpClientContext> request(string scheme, wDomainSet domainSet, string pathAndQuery, IReadOnlySet<HttpStatusCode> successStatus, wHttpClientContext context) {
			foreach (var domain in domainSet.ordered().ToList()) {
				await send($"{scheme}://{domain}{pathAndQuery}", context).ConfigureAwait(false);
				if (successStatus.Contains(context.responseStatusCode)) {
					domainSet.lastDomain = domain;
					break;
				}
			}
			return context;
		}

		static async Task send(string url, wHttpClientContext context) {
			context.responseStatusCode = 0;
			context.responseContentBytes = null;
			context.responseHeaders.Clear();
			try {
				using var cancel = new CancellationTokenSource(context.requestTimeout);
				using var request = context.createRequest(url);
				using var response = await httpClient.SendAsync(request, cancel.Token).ConfigureAwait(false);
				var bytes = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
				foreach (var header in response.Headers.Concat(response.Content.Headers)) {
					context.responseHeaders.TryAdd(header.Key, header.Value.FirstOrDefault() ?? "");
				}
				context.responseContentBytes = bytes.Length != 0 ? bytes : null;
				context.responseStatusCode = response.StatusCode;
			} catch (Exception) {
				context.responseStatusCode = 0;
			}
		}
	}
}
