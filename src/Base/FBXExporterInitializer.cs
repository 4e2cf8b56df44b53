/*
 * A Unity component whose fields are set in the inspector with export settings (URL, load method,
 * output path, SKU and VX ids), plus private UI text, coroutine and timer fields; the class
 * declares no methods.
 */
using System;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.AB;
using LEGO.Base.Model;
using TMPro;

using UnityEngine;
using UnityEngine.SceneManagement;


namespace LEGO.Base
{
	public class FBXExporterInitializer : MonoBehaviour	
	{
		public string URL;
		public LoadMethod Method;
		public string ExportPath;
		public string SkuId;
		public string VxId;
		
		private TextMeshProUGUI textMesh;		
		private Coroutine progressCoroutine;
		private float currentRealtimeTime = 0;
		
		string exportOutput = String.Empty;
	}
}
