// Plain stand-in for the CI.HttpClient asset: the calls the game makes, sent for real with
// System.Net.Http (which honours http_proxy and https_proxy). The whole answer is read, whatever
// its status, and handed to the callback on the caller's thread, through the SynchronizationContext
// the caller had (the player pumps one each frame); a request that fails throws there instead.
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CI.HttpClient {

	public enum HttpCompletionOption { AllResponseContent, StreamResponseContent }

	public class HttpResponseMessage<T> {
		public T Data;
	}

	public abstract class HttpContent {
		internal System.Net.Http.HttpContent content;
	}

	public class StringContent : HttpContent {
		public StringContent(string value) {
			content = new System.Net.Http.StringContent(value);
		}
	}

	public class StreamContent : HttpContent {
		public StreamContent(Stream stream, string mediaType) {
			content = new System.Net.Http.StreamContent(stream);
			content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
		}
	}

	public class MultipartFormDataContent : HttpContent {
		private System.Net.Http.MultipartFormDataContent form = new System.Net.Http.MultipartFormDataContent();

		public MultipartFormDataContent() {
			content = form;
		}

		public void Add(HttpContent part, string name) {
			form.Add(part.content, name);
		}

		public void Add(HttpContent part, string name, string fileName) {
			form.Add(part.content, name, fileName);
		}
	}

	public class HttpClient {
		private System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

		public void GetString(Uri uri, Action<HttpResponseMessage<string>> responseCallback) {
			send(async () => await (await client.GetAsync(uri)).Content.ReadAsStringAsync(), responseCallback);
		}

		public void GetByteArray(Uri uri, HttpCompletionOption completionOption, Action<HttpResponseMessage<byte[]>> responseCallback) {
			send(async () => await (await client.GetAsync(uri)).Content.ReadAsByteArrayAsync(), responseCallback);
		}

		public void Post(Uri uri, HttpContent content, HttpCompletionOption completionOption, Action<HttpResponseMessage<byte[]>> responseCallback) {
			send(async () => await (await client.PostAsync(uri, content.content)).Content.ReadAsByteArrayAsync(), responseCallback);
		}

		/// <summary>
		/// The caller's context is told of the request when it starts and when its callback is
		/// done, so it knows that an answer is still to come.
		/// </summary>
		private static void send<T>(Func<Task<T>> request, Action<HttpResponseMessage<T>> responseCallback) {
			SynchronizationContext caller = SynchronizationContext.Current;
			if (caller != null)
				caller.OperationStarted();
			Task.Run(request).ContinueWith(task => {
				SendOrPostCallback answer = state => {
					try {
						responseCallback(new HttpResponseMessage<T> { Data = task.GetAwaiter().GetResult() });
					} finally {
						if (caller != null)
							caller.OperationCompleted();
					}
				};
				if (caller != null)
					caller.Post(answer, null);
				else
					answer(null);
			});
		}
	}
}
