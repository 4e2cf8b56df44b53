/*
 * AssetArgs describes one web request: URL parts, timeout, method, preferred response type,
 * headers, queries and auth. Asset is the base for entities fetched over the web: Process builds
 * the URL, headers and upload body, sends the UnityWebRequest, polls it each frame and turns the
 * result into an EntityStatus before calling the callback. Subclasses supply CreateRequest, which
 * has to set WebRequest because headers are set on it right after, plus the success check and the
 * post body. Authenticated XML assets go through RESTHelper instead, and Process returns right
 * after handing them over.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace LEGO.Base.Assets
{
	public class AssetArgs
	{
		public string ID = String.Empty;
		public string baseUrl = String.Empty;
		/// <summary>
		/// A value of 0 is replaced by DefaultTimeoutInterval in the Asset constructor.
		/// </summary>
		public float timeout;
		public bool addIDToURL = true;

		public string revision;
		public string appName = String.Empty;

		public string cacheKey;

		public WebOperationType operationType;
		public ResponseRequestType preferredResponseType;

		public bool addAuthInfo;
		public bool suppressResponseCode;

		public ICacheManifest manifest;
		
		public System.Collections.Generic.Dictionary<string, string> customHeaders;
		public System.Collections.Generic.Dictionary<string, string> queries;
	}

	public abstract class Asset : Entity
	{
		public static ITracking Tracking;
		public static float DefaultTimeoutInterval;
		/// <summary>
		/// DisposeRequest only passes the request to this hook when it is set; without a hook
		/// nothing is released there.
		/// </summary>
		public static Action<UnityWebRequest> DisposeRequestWhenDone;
		public AssetArgs Args { get; protected set; }
		public UnityWebRequest WebRequest { get; protected set; }

		public abstract void CreateRequest(string url);
		public abstract bool OnFinishedSuccessful();
		public abstract byte[] GetPostData();

		public abstract override void UnloadResources();

		public Asset(AssetArgs args)
		{
			Args = args;

			if (Args != null)
			{
				if (Args.timeout == 0)
				{
					Args.timeout = DefaultTimeoutInterval;
				}
			}
		}

		private Asset()
		{
		}

		public void DisposeRequest(bool abort = false)
		{
			if (WebRequest != null)
			{
				DisposeRequestWhenDone?.Invoke(WebRequest);
			}
		}

		public override float Progress()
		{
			// Gives 1 once complete, upload progress for POST and DELETE while in progress,
			// download progress for other methods, and 0 otherwise.
			if (EntityStatus == EntityStatus.Complete)
			{
				return 1;
			}

			if (WebRequest != null && EntityStatus == EntityStatus.Progress)
			{
				if(Args.operationType == WebOperationType.POST || Args.operationType == WebOperationType.DELETE)
					return WebRequest.uploadProgress;
				else
					return WebRequest.downloadProgress;
			}

			return 0;
		}

		private void ConstructOp()
		{
			string url;
			
			if (Args.addIDToURL)
			{
				// The trailing slash is trimmed so that AddQueries can attach '?' directly to the
				// path.
				url = new Uri(Args.baseUrl).Append(Args.ID).AbsoluteUri.TrimEnd('/');
			}
			else
			{
				url = new Uri(Args.baseUrl).AbsoluteUri.TrimEnd('/');
			}

			url = AddQueries(ref url);

			// The enum name in lower case becomes the Accept subtype, for example XML gives
			// "application/xml"; OCTETSTREAM is replaced below because its lower-case name would
			// lack the hyphen.
			string httpResponse = Args.preferredResponseType.ToString().ToLower();
			
			if (Args.addAuthInfo == true)
			{
				if (this is XmlAsset)
				{
					XmlAsset xmlAsset = (XmlAsset)this;
					// No WebRequest is created on this path, which is why Process stops once
					// ConstructOp returns.
					RESTHelper.WrapSendRESTRequest(url, xmlAsset.XmlText, xmlAsset);
				}
				else
				{
					LEGOLogger.LogError<NotSupportedException>("We don't support authenticated upload/download of non-text assets");
				}
			}
			else
			{
				CreateRequest(url);

				if (Args.preferredResponseType == ResponseRequestType.XML)
				{
					WebRequest.SetRequestHeader("Content-Type", "text/xml; charset=UTF-8");
				}
				else if (Args.preferredResponseType == ResponseRequestType.OCTETSTREAM)
				{
					httpResponse = "octet-stream";
				}

				WebRequest.SetRequestHeader("Accept", "application/" + httpResponse);

				if (Args.customHeaders != null)
				{
					foreach (var header in Args.customHeaders)
					{
						// Headers with empty values are skipped rather than sent blank.
						if (!String.IsNullOrEmpty(header.Value))
						{
							WebRequest.SetRequestHeader(header.Key, header.Value);
						}
					}
				}

				if (Args.operationType == WebOperationType.POST)
				{
					byte[] postDataBytes = null;
				
					// Only XmlAsset and TextureAsset provide a body; other types log an error and
					// upload a null buffer.
					if (this is XmlAsset || this is TextureAsset)
					{
						postDataBytes = GetPostData();
					}
					else
					{
						LEGOLogger.LogError<NotSupportedException>("We don't support upload of '{0}' types", GetType().FullName);
					}

					UploadHandlerRaw uploadHandler = new UploadHandlerRaw(postDataBytes);
				
					WebRequest.uploadHandler = uploadHandler;
				}

				// The timeout is cut to whole seconds, so 7.9 becomes 7.
				WebRequest.timeout = (int) Args.timeout;
			}
		}

		public override IEnumerator Process(OnEntityResult onEntityResult)
		{
			if (Args == null)
			{
				this.EntityStatus = EntityStatus.FailedData;
				FailAsset(onEntityResult);
				yield break;
			}
			
			this.EntityStatus = EntityStatus.Progress;
			
			ConstructOp();
			if (Args.addAuthInfo == true)
			{
				yield break;
			}
			WebRequest.SendWebRequest();

			// Polls once per frame; the loop also ends if the status changes elsewhere or
			// WebRequest becomes null.
			while (WebRequest != null && EntityStatus == EntityStatus.Progress && !WebRequest.isDone)
			{
				yield return null;
			}

			// If something else changed the status while waiting, the request is released and no
			// callback is made.
			if (EntityStatus != EntityStatus.Progress)
			{
				DisposeRequest(true);
				yield break;
			}

			// Counts as a network failure only when an error flag is set and the code is 0 or at
			// least 400; a flagged error with another code falls through to the FailedData branch
			// below.
			if ((WebRequest.isNetworkError || WebRequest.isHttpError) && (WebRequest.responseCode == 0 || WebRequest.responseCode >= 400))
			{
				this.EntityStatus = EntityStatus.FailedNetwork;

				Tracking?.RecordMissingAssetError(GetType(), Args);

				FailAsset(onEntityResult);
				yield break;
			}

			// A response code of 0 is treated like 200, and OnFinishedSuccessful still decides
			// whether the data is usable.
			if (WebRequest.responseCode == 200 || WebRequest.responseCode == 0)
			{
				if (!OnFinishedSuccessful())
				{
					this.EntityStatus = EntityStatus.FailedData;
					FailAsset(onEntityResult);
				}
				else
				{
					this.EntityStatus = EntityStatus.Complete;
					DisposeRequest();
					// FinishedCallback is joined to the caller's callback, fired once, then
					// cleared so it cannot fire again.
					onEntityResult += FinishedCallback;
					onEntityResult?.Invoke(EntityStatus, this);
					FinishedCallback = null;
				}
			}
			else
			{
				this.EntityStatus = EntityStatus.FailedData;
				FailAsset(onEntityResult);
			}
		}

		private void FailAsset(OnEntityResult onEntityResult)
		{
			// The null-conditional reads cover the case where Args was null and no request was
			// ever built.
			LEGOLogger.LogInfo("Asset FAILED!!; URL->{0}; Type->{1}; Error->{2}; HTTPCode->{3}", WebRequest?.url, GetType().FullName, WebRequest?.error, WebRequest?.responseCode.ToString());
			
			DisposeRequest();
			onEntityResult += FinishedCallback;
			onEntityResult?.Invoke(EntityStatus, this);
			FinishedCallback = null;
		}

		/// <summary>
		/// The first added parameter uses '?' and later ones '&amp;'. With suppressResponseCode set
		/// and queries {a: "1"}, the URL ends in "?suppressResponseCodes=true&amp;a=1"; queries
		/// with empty values are left out.
		/// </summary>
		private string AddQueries(ref string url)
		{
			bool bNextDelimiter = false;
            if (Args.suppressResponseCode)
            {
				url = url + "?suppressResponseCodes=true";
				bNextDelimiter = true;
            }

            if (url.Contains(System.Environment.NewLine))
            {
				url = url.Replace(System.Environment.NewLine, string.Empty);
            }

            if (Args.queries != null)
			{
				foreach (var query in Args.queries)
				{
					if (!String.IsNullOrEmpty(query.Value))
					{
						url = url + (!bNextDelimiter ? "?" : "&") + query.Key + "=" + query.Value;
						bNextDelimiter = true;
					}
				}
			}

			return url;
		}
	}
}
