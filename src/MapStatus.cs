/*
 * Flags whether a file named by the lower-cased map code exists in the persistent data "maps"
 * folder.
 */
using UnityEngine;
using System;
using System.IO;


public class MapStatus : MonoBehaviour {

	public bool fileExist = false;

	public void checkFile(string mapCode)
    {
		// Reset first, so a missing file clears an earlier true.
		fileExist = false;
		string mapPath = System.IO.Path.Combine(SgPaths.PersistentDataPath, "maps");

	        if (File.Exists(System.IO.Path.Combine(mapPath, mapCode.ToLower())))
	        {
	            fileExist = true;
	        }

	}

}
