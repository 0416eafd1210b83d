/*
 * Reads, writes and deletes string values under a base key beneath HKEY_LOCAL_MACHINE or, when
 * IsHKEYCurrentUser is set, HKEY_CURRENT_USER. Key names may carry a relative path: the part
 * before the last backslash selects a subkey below the base and the last part names the value.
 * Each public call first reopens the shared _regKey for its own path, since earlier calls close
 * it. Failures are caught and reported as false or an empty string.
 */
using System;
using Microsoft.Win32;

public class SI_Registry
{
	public SI_Registry()
	{
		_createRegistryKey(RegistyBase, false);
	}

	public SI_Registry(string registryBasePath)
	{
		_createRegistryKey(registryBasePath, false);
	}

	public SI_Registry(string registryBasePath, bool isForCurrentUser)
	{
		_createRegistryKey(registryBasePath, isForCurrentUser);
	}

	/// <summary>
	/// Sets the hive and base path, then creates the base key if absent and closes that handle at
	/// once; a failure, such as no write access to HKEY_LOCAL_MACHINE, is ignored.
	/// </summary>
	private void _createRegistryKey(string registryBasePath, bool isForCurrentUser)
	{
		this.IsHKEYCurrentUser = isForCurrentUser;
		_pathToRegistry = registryBasePath;
		_regKey = _hKey; // default
		try
		{
			_hKey.CreateSubKey(_pathToRegistry).Close();
		}
		catch
		{
		}
	}

	private RegistryKey _hKey
	{
		get
		{
			if(this.IsHKEYCurrentUser)
				return Registry.CurrentUser;
			else
				return Registry.LocalMachine;
		}
	}

	/// <summary>
	/// Splits a name such as "Net\Port" into subkey Net and value name Port and opens base\Net for
	/// writing; a name without a backslash opens the base itself. The opened key is null if that
	/// subkey does not exist.
	/// </summary>
	private void _setSubPathForRegKey(ref string keyName)
	{
		string subPath = _getSubPath(keyName);
		if(subPath!=String.Empty)
		{
			keyName = keyName.Substring(subPath.Length + 1); // don't be off by 1!
			_regKey = _hKey.OpenSubKey(_pathToRegistry + @"\" + subPath, true);
		}
		else 
			_regKey = _hKey.OpenSubKey(_pathToRegistry, true);
	
	}
	
	private static string _getSubPath(string path)
	{
		int idx = path.LastIndexOf(@"\");
		string ret = String.Empty;
		if(idx>0)
			ret = path.Substring(0, idx);
		return ret;
	}
	
	public bool SetRegistryValue(string keyName, string keyValue)
	{
		try
		{
			string tmppath = keyName;
			_setSubPathForRegKey(ref keyName);
			// When the subkey is missing, walks each path segment from the base, opening or
			// creating it and closing the parent, so a value can be written into nested keys that
			// do not exist yet.
			if(_regKey == null && tmppath != keyName)
			{
				string[] paths = _getSubPath(tmppath).Split('\\');
				_regKey = _hKey.OpenSubKey(_pathToRegistry, true);
				foreach (string path in paths)
				{
					RegistryKey subKey = _regKey.OpenSubKey(path, true);
					RegistryKey parentKey = _regKey;
					_regKey = (subKey != null) ? subKey : _regKey.CreateSubKey(path);
					parentKey.Close();
				}
			}
			if(_regKey != null)
			{
				_regKey.SetValue(keyName, keyValue);
				_regKey.Flush();
				_regKey.Close();
				return true;
			}
			return false;
		}
		catch
		{
			if(_regKey != null)
				_regKey.Close();
			return false;
		}
	}
	
	public string GetRegistryValue(string keyName)
	{
		try
		{
			string val = null;
			_setSubPathForRegKey(ref keyName);
			if(_regKey != null)
			{
				// A missing value reads as String.Empty.
				val = _regKey.GetValue(keyName, String.Empty).ToString();
				_regKey.Close();
			}
			if(val == null)
				return String.Empty;
			return val;
		}
		catch
		{
			return String.Empty;
		}
	}
  
	public bool DeleteRegistryValue(string keyName)
	{
		try
		{
			_setSubPathForRegKey(ref keyName);
			if(_regKey == null)
				return false;
			_regKey.DeleteValue(keyName);
			_regKey.Flush();
			_regKey.Close();
			return true;
		}
		catch
		{
			if(_regKey != null)
				_regKey.Close();
			return false;
		}
	}

	public bool DeleteRegistryKey(string keyName)
	{
		try
		{
			_setSubPathForRegKey(ref keyName);
			if(_regKey == null)
				return false;
			_regKey.DeleteSubKey(keyName);
			_regKey.Flush();
			_regKey.Close();
			return true;
		}
		catch
		{
			return false;
		}
	}

	private RegistryKey _regKey  = Registry.LocalMachine;
	private string      _pathToRegistry  = RegistyBase; // default
	public  bool        IsHKEYCurrentUser = false; 

	public const string RegistyBase = @"Software\TortaTia";
}
