/*
 * Sends GET and POST requests to one HTTP(S) server and reports each outcome through events rather
 * than return values. Get and Post build the URL from ServerAddress and the request path, add
 * Basic credentials, content type and extra headers, and log the request. They then either block
 * on the response or pass a RequestState through BeginGetRequestStream, ReqCallback,
 * BeginGetResponse and RespCallback. A response that arrives, or a failure while awaiting it, ends
 * in RespCallbackHelper or RaiseResponseError, which raise OnResponse; OnRequest marks that the
 * request went out. In async mode these callbacks run on thread-pool threads, and exceptions go to
 * OnLogException instead of the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Lanlara.Xml;

namespace Lanlara.Utils
{
	/// <summary>
	/// Класс для упрощения работы с HTTP(S)-сервером
	/// </summary>
	public class WebDataLoader
	{
		/// <summary>
		/// Информация о запросе
		/// </summary>
		public class RequestInfo
		{
			/// <summary>
			/// Путь (не включает адрес сервера)
			/// </summary>
			public string Url;
			/// <summary>
			/// Параметры, которые будут возвращены в callback-методах
			/// </summary>
			public object Config;
			/// <summary>
			/// Номер запроса (для последующего анализа в логах)
			/// </summary>
			public int RequestCount;
			/// <summary>
			/// Content-Type
			/// </summary>
			public string ContentType;
			/// <summary>
			/// Переменные заголовка
			/// </summary>
			public Dictionary<string, string> Headers;
		}
		/// <summary>
		/// Внутреннее состояние запроса (для контроля асинхронности)
		/// </summary>
		public class RequestState
		{
			/// <summary>
			/// Внутренняя ссылка на WebRequest
			/// </summary>
			public WebRequest request;
			/// <summary>
			/// Данные запроса (при POST-запросах)
			/// </summary>
			public byte[] requestData;
			/// <summary>
			/// Параметры запроса (будут возвращены в callback-методах)
			/// </summary>
			public object config;
		}

		#region Методы и обработчики событий

		/// <summary>
		/// Receives every exception caught in this class, including those thrown by OnRequest and
		/// OnResponse handlers; with no subscriber they are dropped.
		/// </summary>
		public event Action<Exception> OnLogException;
		/// <summary>
		/// Receives the block name, here always "WebDataLoader", and a formatted request or
		/// response line; both lines carry the WebRequest hash code, so a request can be matched
		/// with its response in the log.
		/// </summary>
		public event Action<string, string> OnLogMessage;
		/// <summary>
		/// Обработчик сообщения о нормальном отправлении запроса.
		/// </summary>
		/// <param name="config">Параметры запроса</param>
		/// <param name="errorMessage">Описание ошибки</param>
		public delegate void RequestCallbackHandler(object config, string errorMessage);
		/// <summary>
		/// Обработчик события, который будет вызван при нормальном отправлении запроса.
		/// </summary>
		public event RequestCallbackHandler OnRequest;
		/// <summary>
		/// Обработчик сообщения о получении ответа на запрос.
		/// </summary>
		/// <param name="config">Параметры запроса</param>
		/// <param name="responseCode">Статус-код ответа</param>
		/// <param name="responseBody">Тело ответа</param>
		/// <param name="errorMessage">Описание ошибки</param>
		public delegate void ResponseCallbackHandler(
			object config, HttpStatusCode responseCode, string responseBody, string errorMessage);
		/// <summary>
		/// Обработчик события, который будет вызван при получении ответа на запрос.
		/// </summary>
		public event ResponseCallbackHandler OnResponse;

		#endregion

		#region Конструкторы

		/// <summary>
		/// Defaults to asynchronous mode, no credentials and a 60-second timeout; ServerAddress
		/// stays null, so calling Get or Post before setting it fails with an exception that is
		/// only logged.
		/// </summary>
		public WebDataLoader()
		{
			IsAsync = true;
			ServerAddress = null;
			Login = null;
			Password = null;
			Timeout = DEFAULT_TIMEOUT;
		}
		public WebDataLoader(string serverAddress)
			: this()
		{
			ServerAddress = serverAddress;
		}

		#endregion

		#region Методы отправки запросов

		/// <summary>
		/// Запрос методом GET
		/// </summary>
		/// <param name="requestInfo">Информация о запросе</param>
		public void Get(RequestInfo requestInfo)
		{
			try
			{
				string urlStr = string.Format(ServerAddress.Contains("://") ? "{0}/{1}" : requestFormat, ServerAddress, requestInfo.Url);
				WebRequest webRequest = WebRequest.Create(urlStr);
				webRequest.Method = "GET";
				webRequest.Timeout = Timeout;
				if (!string.IsNullOrEmpty(Login))
				{
					// Basic credentials are Login:Password encoded in ISO-8859-1, then in Base64;
					// a null Password becomes an empty string in the concatenation, and no header
					// is sent when Login is empty.
					string authInfo = Convert.ToBase64String(
						System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(Login + ":" + Password));
					webRequest.Headers.Add("Authorization", "Basic " + authInfo);
				}
				if (!string.IsNullOrEmpty(requestInfo.ContentType))
				{
					webRequest.ContentType = requestInfo.ContentType;
				}
				if (requestInfo.Headers != null)
				{
					foreach (KeyValuePair<string, string> keyValue in requestInfo.Headers)
					{
						// Headers.Add throws for a name the request type manages through its own
						// properties, such as Content-Type; the outer catch then logs it and no
						// callback is raised.
						webRequest.Headers.Add(keyValue.Key, keyValue.Value);
					}
				}
				// The hash code of the WebRequest object tags this line; RespCallbackHelper logs
				// the same hash, which pairs the request and response entries.
				LogMessage(logBlockName,
				           string.Format(Messages.Get("RequestToServer_Util"),
				                         webRequest.GetHashCode(),
				                         requestInfo.RequestCount,
				                         webRequest.Method,
				                         urlStr));
				if (IsAsync)
				{
     				RequestState requestState = new RequestState
     								{
     									request = webRequest,
     									config = requestInfo.Config
     								};
					// OnRequest fires right after the response is requested, not when it arrives,
					// and with no error text; failures of the request itself come later through
					// OnResponse.
					BeginGetResponse(requestState);
					if (OnRequest != null)
					{
						try
						{
							OnRequest(requestInfo.Config, null);
						}
						catch (Exception ex)
						{
							LogException(ex);
						}
					}
				}
				else
				{
					// A WebException here has already been reported through RaiseResponseError and
					// yields null, so OnRequest is skipped for that request; other exceptions
					// reach the outer catch and are only logged.
					HttpWebResponse httpResp = GetResponse(requestInfo.Config, webRequest);
					if (httpResp == null)
					{
						return;
					}
					if (OnRequest != null)
					{
						try
						{
							OnRequest(requestInfo.Config, null);
						}
						catch (Exception ex)
						{
							LogException(ex);
						}
					}
					// Reads the body, closes the response and raises OnResponse on the calling
					// thread.
					RespCallbackHelper(requestInfo.Config, webRequest, httpResp);
				}
			}
			catch (Exception ex)
			{
				// Any failure before a response exists, such as a null ServerAddress, a malformed
				// URL or a rejected header, ends here with neither OnRequest nor OnResponse.
				LogException(ex);
			}
		}

		/// <summary>
		/// Запрос методом POST
		/// </summary>
		/// <param name="requestInfo">Информация о запросе</param>
		public void Post(RequestInfo requestInfo)
		{
			try
			{
				string urlStr = string.Format(ServerAddress.Contains("://") ? "{0}/{1}" : requestFormat, ServerAddress, requestInfo.Url);
				WebRequest webRequest = WebRequest.Create(urlStr);
				webRequest.Method = "POST";
				webRequest.Timeout = Timeout;
				if (!string.IsNullOrEmpty(Login))
				{
					string authInfo = Convert.ToBase64String(
						System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(Login + ":" + Password));
					webRequest.Headers.Add("Authorization", "Basic " + authInfo);
				}
				if (!string.IsNullOrEmpty(requestInfo.ContentType))
				{
					webRequest.ContentType = requestInfo.ContentType;
				}
				if (requestInfo.Headers != null)
				{
					foreach (KeyValuePair<string, string> keyValue in requestInfo.Headers)
					{
						webRequest.Headers.Add(keyValue.Key, keyValue.Value);
					}
				}

				// The body is Config.ToString() in UTF-8, so Config serves both as the payload and
				// as the value handed back to the callbacks; a null Config means no body.
				var requestData =
					requestInfo.Config != null ? System.Text.Encoding.UTF8.GetBytes(requestInfo.Config.ToString()) : null;

				LogMessage(logBlockName,
				           string.Format(Messages.Get("RequestToServer_Util"),
				                         webRequest.GetHashCode(),
				                         requestInfo.RequestCount,
				                         webRequest.Method,
				                         urlStr));
				if (IsAsync)
				{
					// An asynchronous POST always writes a body; an empty array is used instead of
					// null, so ContentLength is 0 and ReqCallback has something to write.
					if (requestData == null)
					{
						requestData = new byte[0];
					}
					if (requestData != null)
					{
						webRequest.ContentLength = requestData.Length;
						RequestState requestState = new RequestState
						{
							request = webRequest,
							requestData = requestData,
							config = requestInfo.Config
						};
						// Control continues in ReqCallback once the request stream is available;
						// OnRequest is raised there, after the body is written.
						webRequest.BeginGetRequestStream(ReqCallback, requestState);
					}
				}
				else
				{
					// In synchronous mode a null Config sends no body and leaves ContentLength
					// unset.
					if (requestData != null)
					{
						webRequest.ContentLength = requestData.Length;
						Stream stream = webRequest.GetRequestStream();
						stream.Write(requestData, 0, requestData.Length);
						stream.Close();
					}
					// Unlike the synchronous GET, OnRequest fires here before the response is
					// awaited, so it is raised even when GetResponse then fails.
					if (OnRequest != null)
					{
						try
						{
							OnRequest(requestInfo.Config, null);
						}
						catch (Exception ex)
						{
							LogException(ex);
						}
					}
					HttpWebResponse httpResp = GetResponse(requestInfo.Config, webRequest);
					if (httpResp == null)
					{
						return;
					}
					RespCallbackHelper(requestInfo.Config, webRequest, httpResp);
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// Second stage of an asynchronous POST: it finishes opening the request stream, writes the
		/// stored body, then starts awaiting the response with a state that no longer carries the
		/// body. OnRequest is raised either way, with the exception message when a step failed, and
		/// is skipped only if the state itself could not be read. After a write failure no response
		/// is requested, so OnResponse is not raised for that request.
		/// </summary>
		private void ReqCallback(IAsyncResult asynchronousResult)
		{
			RequestState requestState = null;
			string errorMessage = null;
			try
			{
				requestState = (RequestState) asynchronousResult.AsyncState;
				Stream stream = requestState.request.EndGetRequestStream(asynchronousResult);
				stream.Write(requestState.requestData, 0, requestState.requestData.Length);
				stream.Close();
				requestState = new RequestState
										{
											request = requestState.request,
											config = requestState.config
										};
				BeginGetResponse(requestState);
			}
			catch (Exception ex)
			{
				LogException(ex);
				errorMessage = ex.Message;
			}
			if (requestState != null && OnRequest != null)
			{
				try
				{
					OnRequest(requestState.config, errorMessage);
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
			}
		}

		/// <summary>
		/// Completes an asynchronous response. EndGetResponse throws a WebException for error
		/// statuses and after a timeout abort; RaiseResponseError then reports the status, or
		/// HttpStatusCode.Unused when no response came back.
		/// </summary>
		private void RespCallback(IAsyncResult asynchronousResult)
		{
			RequestState requestState = null;
			try
			{
				requestState = (RequestState)asynchronousResult.AsyncState;
				WebRequest webRequest = requestState.request;
				var httpResp = (HttpWebResponse)webRequest.EndGetResponse(asynchronousResult);
				RespCallbackHelper(requestState.config, webRequest, httpResp);
			}
			catch (Exception ex)
			{
				LogException(ex);
				if (requestState != null)
				{
					RaiseResponseError(requestState.config, requestState.request, ex);
				}
			}
		}

		/// <summary>
		/// Blocking counterpart of RespCallback: a WebException is reported through OnResponse and
		/// turned into null, which callers take as already handled; other exception types propagate
		/// to the caller.
		/// </summary>
		private HttpWebResponse GetResponse(object config, WebRequest webRequest)
		{
			try
			{
				return (HttpWebResponse)webRequest.GetResponse();
			}
			catch (WebException ex)
			{
				LogException(ex);
				RaiseResponseError(config, webRequest, ex);
				return null;
			}
		}

		/// <summary>
		/// The Timeout property of the request applies only to synchronous calls, so the
		/// asynchronous wait is bounded here. A one-shot thread-pool wait on the operation's handle
		/// calls TimeoutCallback after Timeout milliseconds, or earlier when the response
		/// completes.
		/// </summary>
		private void BeginGetResponse(RequestState requestState)
		{
			IAsyncResult asyncResult = requestState.request.BeginGetResponse(RespCallback, requestState);
			ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, TimeoutCallback, requestState.request, Timeout, true);
		}

		/// <summary>
		/// Aborting makes the pending EndGetResponse throw, which sends the request through
		/// RaiseResponseError; when the handle was signalled first, timedOut is false and nothing
		/// is done.
		/// </summary>
		private static void TimeoutCallback(object state, bool timedOut)
		{
			if (timedOut)
			{
				((WebRequest)state).Abort();
			}
		}

		/// <summary>
		/// Reports a failed request with a null body and the exception message. The status comes
		/// from the error response when the exception is a WebException carrying an
		/// HttpWebResponse, for example 404 for a missing page; otherwise it is
		/// HttpStatusCode.Unused. The error response is closed here.
		/// </summary>
		private void RaiseResponseError(object config, WebRequest webRequest, Exception ex)
		{
			var webEx = ex as WebException;
			var httpResp = webEx != null ? webEx.Response as HttpWebResponse : null;
			HttpStatusCode responseCode = httpResp != null ? httpResp.StatusCode : HttpStatusCode.Unused;
			if (httpResp != null)
			{
				httpResp.Close();
			}
			if (OnResponse != null)
			{
				try
				{
					OnResponse(config, responseCode, null, ex.Message);
				}
				catch (Exception e)
				{
					LogException(e);
				}
			}
		}

		/// <summary>
		/// Reads the whole response body as text and closes the response even when reading throws.
		/// StreamReader decodes as UTF-8 unless a byte order mark says otherwise; the charset in
		/// Content-Type is not consulted. A read failure leaves the body null and passes the
		/// exception message on; a WebException also replaces the status with the one it carries,
		/// or with Unused.
		/// </summary>
		private void RespCallbackHelper(object config, WebRequest webRequest, HttpWebResponse response)
		{
			string responseBody = null;
			HttpStatusCode responseCode = HttpStatusCode.Unused;
			string errorMessage = null;
			try
			{
				responseCode = response.StatusCode;
				try {
					using (var stream = response.GetResponseStream())
					{
						if (stream != null)
						{
							using (var streamReader = new StreamReader(stream))
							{
								responseBody = streamReader.ReadToEnd();
							}
						}
					}
				} finally {
					response.Close();
				}
			}
			catch (WebException ex)
			{
				var httpWebResponse = ex.Response as HttpWebResponse;
				responseCode = httpWebResponse != null ? httpWebResponse.StatusCode : HttpStatusCode.Unused;
				LogException(ex);
				errorMessage = ex.Message;
			}
			catch (Exception ex)
			{
				LogException(ex);
				errorMessage = ex.Message;
			}

			// Logs -1 instead of a hash when webRequest is null.
			LogMessage(logBlockName, string.Format(Messages.Get("ResponseFromServer_Util"),
			                                       webRequest != null ? webRequest.GetHashCode() : -1, responseCode));

			if (OnResponse != null)
			{
				try
				{
					OnResponse(config,
					           responseCode,
					           responseBody,
					           errorMessage);
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
			}
		}

		#endregion

		private void LogMessage(string blockName, string message)
		{
			if (OnLogMessage != null)
			{
				OnLogMessage(blockName, message);
			}
		}
		private void LogException(Exception ex)
		{
			if (OnLogException != null)
			{
				OnLogException(ex);
			}
		}

		#region Константы

		/// <summary>
		/// Used only when ServerAddress has no "://", so a bare host or host:port is reached over
		/// plain HTTP.
		/// </summary>
		private const string requestFormat = "http://{0}/{1}";
        private const string logBlockName = "WebDataLoader";
		/// <summary>
		/// 60000 ms, that is 60 seconds; used both as the synchronous request timeout and as the
		/// asynchronous wait in BeginGetResponse.
		/// </summary>
		private const int DEFAULT_TIMEOUT = 60000;

		#endregion

		#region Свойства

		/// <summary>
		/// Асинхронные запросы к серверу
		/// </summary>
		public bool IsAsync { get; set; }
		/// <summary>
		/// Адрес сервера; со схемой (например, https://host:port) запросы идут по ней, без схемы - по HTTP
		/// </summary>
		public string ServerAddress { get; set; }
		/// <summary>
		/// Имя пользователя для аутентификации
		/// </summary>
		public string Login { get; set; }
		/// <summary>
		/// Пароль для аутентификации
		/// </summary>
		public string Password { get; set; }
		/// <summary>
		/// Таймаут, мс.
		/// </summary>
		public int Timeout { get; set; }

		#endregion
	}
}
