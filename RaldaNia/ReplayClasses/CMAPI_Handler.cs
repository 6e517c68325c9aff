/*
 * Forwards an attachment root path to a native MAPI_Handler.dll export, found by decorated name,
 * returning its integer result.
 */
using System.Runtime.InteropServices;

namespace ReplayClasses
{
	/// <summary>
	/// Summary description for CMAPI_Handler.
	/// </summary>
	internal class CMAPI_Handler
	{
		[DllImport("MAPI_Handler.dll", EntryPoint="?Create@@YAHPAD@Z")]
		public static extern int Create(string pszAttachmentRoot);

		public int Send(string pszAttachmentRoot)
		{
			return Create(pszAttachmentRoot);
		}
	}
}
