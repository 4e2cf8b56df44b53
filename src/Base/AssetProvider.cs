/*
 * Base for asset providers. It stores the backend environment and a load method that must not be
 * NONE, and leaves subclasses to build bundle assets from a pair of strings. Static helpers build
 * an auth header and load asset bundles or raw bytes from Resources, a folder under the app's data
 * path, or streaming assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.Base
{
	public abstract class AssetProvider
	{
		public WebBackend Environment { get; private set; }
		public LoadMethod Method { get; private set; }

		public abstract Asset BundleAsset<T>(Tuple<string, string> description) where T : BundleAsset;

		public static bool UseBrickRevisions = true;
		
		
		protected AssetProvider(LoadMethod loadMethod, WebBackend environment)
		{
			Environment = environment;

			// NONE is rejected, so every provider has a concrete load method.
			if (loadMethod == LoadMethod.NONE)
			{
				throw new InvalidOperationException("LoadMethod must be specified");
			}

			Method = loadMethod;
		}


		/// <summary>
		/// Returns an empty dictionary, never null, when no token is set; otherwise it holds the
		/// single "x-api-key" entry.
		/// </summary>
		public static Dictionary<string, string> GetAuthHeader()
		{
			Dictionary<string, string> header = new Dictionary<string, string>();
			
			string token = LEGOApplication.AuthToken;
			if (!string.IsNullOrEmpty(token))
			{
				header.Add ("x-api-key", token);
			}
			
			return header;
		}

		public static AssetBundle CreateResourceBundle(string path)
		{
			// We are loading synchronously to avoid race conditions with the pipeline based around our usage of coroutines.
			TextAsset bundleFile = (TextAsset) Resources.Load(path);
			return AssetBundle.LoadFromMemory(bundleFile.bytes);
		}
		
		public static AssetBundle CreateFileSystemBundle(string path)
		{
			// Offline bundles are looked up under the OfflineFiles folder of Application.dataPath.
			string bundlePath = Application.dataPath+"/OfflineFiles/" + path;
			
			if (!File.Exists(bundlePath))
			{
				// The error is logged and execution goes on; LoadFileBytes then returns null for
				// the missing file.
				LEGOLogger.LogError<FileNotFoundException>("Missing asset bundle at path '{0}'. We can't have that happen in offline mode", bundlePath);
			}

			byte[] bundleFile = LoadFileBytes(bundlePath);
			return AssetBundle.LoadFromMemory(bundleFile);
		}

		/// <summary>
		/// Returns null when the file does not exist; otherwise it reads the whole file in one Read
		/// call sized to the stream length.
		/// </summary>
		public static byte[] LoadFileBytes(string path)
		{
			if (!File.Exists(path))
			{
				return null;
			}

			FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
			
			byte[] loadedFileBytes = new byte[fs.Length];

			fs.Read(loadedFileBytes, 0, Convert.ToInt32(fs.Length));
			fs.Close();

			return loadedFileBytes;
		}

		public static AssetBundle CreateStreamingFileSystemBundle(string path)
		{
			string bundlePath = Path.Combine(Application.streamingAssetsPath, path);

			// LoadFromFile reads the bundle from disk by path rather than first loading the bytes
			// into memory.
			return AssetBundle.LoadFromFile(bundlePath);
		}

		public static byte[] LoadStreamingFile(string path)
		{
			string bundlePath = Path.Combine(Application.streamingAssetsPath, path);

			return LoadFileBytes(bundlePath);
		}
	}
}
