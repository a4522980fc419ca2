namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Http;
	using System.Net.WebSockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// A websocket link over ClientWebSocket: it connects off the caller's thread and reports each whole text
	/// message. onClosed is raised once per <see cref="Open"/>, when the link ends or the connect fails.
	/// </summary>
	public class CPLLCWS : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action onOpened;

		public Action onClosed;

		/// <summary>
		/// A connect failure, with the HTTP status of a refused upgrade when there is one.
		/// </summary>
		public Action<string> onError;

		public Action<string> onMessageReceived;

		/// <summary>
		/// True to connect through this link's own handler, which accepts the controller's self-signed certificate.
		/// </summary>
		public bool UseOwnClient;

		private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

		private readonly object lockObject = new object();

		private Uri uri;

		private ClientWebSocket socket;

		private CancellationTokenSource cancel;

		private bool disposed;

		public bool Connected
		{
			get
			{
				return socket?.State == WebSocketState.Open;
			}
		}

		public void Link(string url)
		{
			onConsole?.Invoke(@"CPLLCWS.Link(" + url);

			uri = new Uri(url);
		}

		/// <summary>
		/// Sets a header sent with the next <see cref="Open"/>.
		/// </summary>
		public void SetRequestHeader(string name, string value)
		{
			lock (lockObject)
			{
				headers[name] = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Connects off the caller's thread.
		/// </summary>
		public void Open()
		{
			onConsole?.Invoke(@"CPLLCWS.Open(" + uri);

			ClientWebSocket ws = new ClientWebSocket();
			CancellationTokenSource cts = new CancellationTokenSource();

			lock (lockObject)
			{
				if (disposed)
				{
					ws.Dispose();
					return;
				}

				foreach (KeyValuePair<string, string> header in headers)
				{
					if (header.Value != string.Empty)
					{
						ws.Options.SetRequestHeader(header.Key, header.Value);
					}
				}

				ws.Options.CollectHttpResponseDetails = true;

				end();
				socket = ws;
				cancel = cts;
			}

			_ = Task.Run(() => run(ws, cts.Token));
		}

		/// <summary>
		/// Ends the link: with a close handshake when <paramref name="graceful"/>, else at once.
		/// </summary>
		public void Close(bool graceful)
		{
			onConsole?.Invoke(@"CPLLCWS.Close(" + graceful);

			ClientWebSocket ws = socket;

			try
			{
				if (graceful && ws?.State == WebSocketState.Open)
				{
					ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(5000);
				}
				else
				{
					cancel?.Cancel();
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"CPLLCWS.Close()", e);
			}
		}

		/// <summary>
		/// Ends the link without raising onClosed.
		/// </summary>
		public void Dispose()
		{
			lock (lockObject)
			{
				disposed = true;
				end();
			}
		}

		private void end()
		{
			cancel?.Cancel();
			socket?.Abort();
			socket = null;
			cancel = null;
		}

		private async Task run(ClientWebSocket ws, CancellationToken token)
		{
			try
			{
				try
				{
					if (UseOwnClient)
					{
						SocketsHttpHandler handler = new SocketsHttpHandler();
						handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

						await ws.ConnectAsync(uri, new HttpMessageInvoker(handler), token);
					}
					else
					{
						await ws.ConnectAsync(uri, token);
					}
				}
				catch (Exception e)
				{
					if (!token.IsCancellationRequested)
					{
						onError?.Invoke(ws.HttpStatusCode == 0 ? e.Message : $"{(int)ws.HttpStatusCode} {ws.HttpStatusCode}");
					}

					return;
				}

				onOpened?.Invoke();

				byte[] buffer = new byte[8192];
				MemoryStream message = new MemoryStream();

				while (ws.State == WebSocketState.Open)
				{
					WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);

					if (result.MessageType == WebSocketMessageType.Close)
					{
						break;
					}

					message.Write(buffer, 0, result.Count);

					if (result.EndOfMessage)
					{
						if (result.MessageType == WebSocketMessageType.Text)
						{
							onMessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
						}

						message.SetLength(0);
					}
				}
			}
			catch (Exception e)
			{
				if (!token.IsCancellationRequested)
				{
					onException?.Invoke(@"CPLLCWS.run()", e);
				}
			}
			finally
			{
				ws.Dispose();

				bool current;

				lock (lockObject)
				{
					current = socket == ws && !disposed;
				}

				if (current)
				{
					onClosed?.Invoke();
				}
			}
		}
	}
}
