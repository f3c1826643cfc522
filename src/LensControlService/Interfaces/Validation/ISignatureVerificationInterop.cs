/*
 * Declares the marshalling and native calls a signature check uses: allocating and freeing
 * COM-task and HGlobal memory, copying structures in and destroying them, sizing types, calling
 * WinVerifyTrust, and reading a certificate subject from a file.
 */
using System;

namespace LensControlService.Interfaces.Validation
{
	public interface ISignatureVerificationInterop
	{
		System.IntPtr StringToCoTaskMemUni(string s);
		void FreeCoTaskMem(System.IntPtr ptr);
		System.IntPtr AllocHGlobal(int cb);
		void FreeHGlobal(System.IntPtr hglobal);
		void StructureToPtr<T>(T structure, System.IntPtr ptr) where T : struct;
		void DestroyStructure<T>(System.IntPtr ptr) where T : struct;
		int SizeOf(Type t);
		uint WinVerifyTrust(System.IntPtr hwnd, System.Guid pgActionID, System.IntPtr pWVTData);
		string LoadCertificateSubject(string filePath);
	}
}
