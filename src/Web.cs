/*
 * Sends HTTP POST requests one at a time from a scene component: SendRequest adds to a queue, and
 * a coroutine posts the head, reports through its OnComplete, then dequeues it and starts the
 * next. A 10-second timer cancels a request that has not finished, and a request cancelled that
 * way gets no OnComplete call. Static access goes through the instance set in Awake, so requests
 * sent before that are dropped with an error log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;
using UniRx;

namespace Ivy {
	// обработка запросов к серверу
	[Singleton]
	public class Web: MonoBehaviour {
		void Awake() {
			instance = this;
		}

		/// <summary>
		/// The head stays queued while in flight, so a count of 1 after adding means nothing was
		/// running; otherwise the new request waits for SendNext.
		/// </summary>
		public static void SendRequest(Request request) {
			if(instance == null) {
				Debug.LogError("Web.instance is not found!");
				return;
			}

		   	// добавить в список
		   	instance.requests.Enqueue(request);
		   	// если список был пуст, отправляем первый запрос
		   	if(instance.requests.Count == 1) instance.SendNext();
  	    }

		Queue<Request> requests = new Queue<Request>();

		// отправить следующий
		void SendNext() {
		    if(requests.Count > 0) {
				Request request = requests.Peek();
				StartCoroutine(ProcessRequest(request));
		   	}
		}

		// отправка запроса
		IEnumerator ProcessRequest(Request request) {
			// ждать конца кадра
			yield return new WaitForEndOfFrame();
			
		    if(debug) Debug.Log("[Web.ProcessRequest] #" + request.id + " url: " + request.url);
		    // таймер таймаута запроса
		    IDisposable cancelTimer = Observable.Timer(TimeSpan.FromSeconds(10)).Subscribe(_ => {
				// Marks the request canceled and disposes its web request if it is still running
				// after 10 s.
				request.Cancel();
			});

			// создание формы для отправки запроса
			WWWForm form = new WWWForm();
	        if(request.parameters != null) {
	            foreach(KeyValuePair<string,string> p in request.parameters) {
	                form.AddField(p.Key, p.Value);
	            }
	        }
            // отправка запроса
            request.www = UnityWebRequest.Post(request.url, form);
            // The web request's own 5-second timeout normally ends it first, which is reported
            // through OnComplete as an error, not as a cancellation.
            request.www.timeout = 5;
			yield return request.www.SendWebRequest();
			// отмена таймера таймаута
			cancelTimer.Dispose();

			// обработка результата запроса
			if(!request.canceled && request.www != null && request.www.downloadHandler != null) {
				if(debug) Debug.Log("[Web.ProcessRequest] #" + request.id + " is complete");
				if(request.OnComplete != null) {
                    // An HTTP or network error reaches OnComplete as false with the error text and
                    // an empty byte array.
                    if(!string.IsNullOrEmpty(request.www.error)) {
                        request.OnComplete(false, request.www.error, new byte[0]);
                    } else {
                        request.OnComplete(true, request.www.downloadHandler.text, request.www.downloadHandler.data);
                    }
				}
			} else {
				if(debug) Debug.Log("[Web.ProcessRequest] #" + request.id + " was canceled");
			}
			
			// убираем запрос из списка активных
			if(requests.Count > 0) requests.Dequeue();
		   	// отправка следующего запроса
		   	SendNext();	   	
		}

        public void ShareFile(string path) {
            List<string> filePaths = new List<string>();
            filePaths.Add(path);
            ShareFiles(filePaths);
        }

        public void ShareFiles(List<string> filePaths) {
            if(filePaths.Count == 0) return;

		}

		/// <summary>
		/// Turns on per-request logging in ProcessRequest.
		/// </summary>
		public bool debug;

		[Singleton]
		public DeviceManager deviceManager;

		static Web instance;



        // идентификатор запроса
        public class Request {
            /// <summary>
            /// Shared counter giving each new Request the next id, starting at 1.
            /// </summary>
            public static long nextId = 1;

            public long id;
            public string url = "";
            public System.Action<bool, string, byte[]> OnComplete;
            public Dictionary<string, string> parameters;
            public UnityWebRequest www;
            public bool canceled = false;

            public Request() {
                id = nextId;
                nextId++;
            }

            /// <summary>
            /// The coroutine checks canceled after the send returns and then skips OnComplete.
            /// </summary>
            public void Cancel() {
				canceled = true;
				if(www != null) www.Dispose();
			}
        }

        public class Result {
            public bool success;
            public string text;
            public byte[] data = new byte[0];
        }
	}

}
