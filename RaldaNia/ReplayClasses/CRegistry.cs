/*
 * Reads, writes and deletes named values under one subkey of a base registry key, by default
 * SOFTWARE\ReplayPlugin under the current user. Each call opens its own handle from BaseKey and
 * SubKey and closes it before returning. Failures become the default value or false instead of
 * exceptions.
 */
using System;
using Microsoft.Win32;

namespace ReplayClasses
{
	/// <summary>
	/// Summary description for cRegistry.
	/// </summary>
	public class CRegistry
	{
		private RegistryKey m_rkBaseKey = Registry.CurrentUser ;
		private string m_strSubKey = "SOFTWARE\\ReplayPlugin";

		public string SubKey
		{
			get { return m_strSubKey; }
			set { m_strSubKey = value; }
		}

		public RegistryKey BaseKey
		{
			get { return m_rkBaseKey; }
			set { m_rkBaseKey = value; }
		}

		public System.Object Read(string strKeyName, System.Object objDefault)
		{
	
			RegistryKey rkRegistryKey = m_rkBaseKey.OpenSubKey(m_strSubKey);
			if (rkRegistryKey == null)
			{
				return objDefault;
			}

			try
			{
				// A missing value, like a missing subkey or any exception, yields objDefault.
				if (rkRegistryKey.GetValue(strKeyName) == null)
				{
					return objDefault;
				}
				return rkRegistryKey.GetValue(strKeyName);
			}
			catch
			{
				return objDefault;
			}
			finally
			{
				rkRegistryKey.Close();
			}
			
		}
		
		public bool Write(string strKeyName, System.Object Value)
		{
			
			try
			{
				//	Setting

				using (RegistryKey rkRegistrykey = m_rkBaseKey.CreateSubKey(m_strSubKey))
				{
					// CreateSubKey opens the subkey or creates it when absent, so a first write
					// still succeeds.
					rkRegistrykey.SetValue(strKeyName,Value);
				}

				return true;
			}
			catch
			{
				return false;
			}

		}

		public bool Delete(string strKeyName)
		{
			
			try
			{
				//	Setting
				RegistryKey rkRegistrykey = m_rkBaseKey.OpenSubKey(m_strSubKey, true);

				if(rkRegistrykey == null)
				{
					//The key to delete simply isn't there - that's OK
					return true;
				}
				
				using (rkRegistrykey)
				{
					//A missing value is OK too
					rkRegistrykey.DeleteValue(strKeyName, false);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
