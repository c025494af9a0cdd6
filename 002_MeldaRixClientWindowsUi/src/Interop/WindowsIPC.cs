using System;
using System.Runtime.InteropServices;
using System.Text;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Interop
{
	/// <summary>
	/// this class is only meant to be a managed to unmanaged dll connector
	/// </summary>
	internal class WindowsIpc
	{
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcInitialize")]
		internal static extern SfResult WinIpcInitialize();
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcUninitialize")]
		internal static extern SfResult WinIpcUninitialize();
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcCreate")]
		internal static extern SfResult WinIpcCreate(out int handle);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcBind")]
		internal static extern SfResult WinIpcBind(int handle, byte[] ipc_name, byte ipc_name_decoration, byte[] sd_sddl);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcListen")]
		internal static extern SfResult WinIpcListen(int handle);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcAccept")]
		internal static extern SfResult WinIpcAccept(int server_handle, out int client_handle);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcConnect")]
		internal static extern SfResult WinIpcConnect(int handle, byte[] ipc_name);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcSend")]
		private static extern SfResult WinIpcSend(int handle, byte[] buffer, int length);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcReceive")]
		private static extern SfResult WinIpcReceive(int handle, out IntPtr buffer, out int length);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcReleaseMemory")]
		internal static extern SfResult WinIpcReleaseMemory(IntPtr buffer);
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcDestroy")]
		internal static extern SfResult WinIpcDestroy(int handle);

		/// <summary>
		/// In Session 0 context we need to add ALL users' security token
		/// information into the message pass in the WinIpcSend method,
		/// in order for the message to be handled properly by the Sync UI.
		/// The specialized unmanged method will retrieve the security token
		/// information for all users being identified in session 0, so that
		/// those users, when they log into their alternate ... session (1+)
		/// will recognize and handle any message sent to them. HOWEVER, the
		/// true Service user MUST be identified in the message, so that it,
		/// alone, can send messages back the engine - we don't want to risk
		/// impersonating a user message, and we don't want to send messages
		/// to ALL user session, for the win32 UI to handle
		///
		/// </summary>
		/// <param name="handle">the server reconnect handle - harvested from the WinIpcAccept method</param>
		/// <returns>the IntPtr security identifying token for this handle identifier</returns>
		[DllImport("MeldaRix.Client.Windows.Ipc.dll", EntryPoint = "WinIpcGetIdentityToken")]
		internal static extern IntPtr WinIpcGetIdentityToken(int handle);

		/// <summary>
		/// Send a message to the MeldaRix Client UI via the MeldaRix.Client.Windows.Ipc.dll library
		/// </summary>
		/// <param name="handle">the reconnect handle for IPC</param>
		/// <param name="buffer">the data byte stream to send to the UI</param>
		/// <returns>SfResult.SFERR_OK for success</returns>
		internal static SfResult WinIpcSend(int handle, byte[] buffer)
		{
			// A null buffer throws here on Length before any native call is made.
			return WinIpcSend(handle, buffer, buffer.Length);
		}

		/// <summary>
		/// Receive a message from the MeldaRix Client UI via the MeldaRix.Client.Windows.Ipc.dll library
		/// when done processing the message prior to the return, the underlying memory must be destroyed in the
		/// MeldaRix.Client.Windows.Ipc.dll as a call to overriding ReleaseRequestMemory is called
		/// <see cref="WinIpcReleaseMemory"/>
		/// </summary>
		/// <param name="handle">the reconnect handle for IPC</param>
		/// <param name="buffer">the byte array that holds the message received from the UI</param>
		/// <returns>SfResult.SFERR_OK for success</returns>
		internal static SfResult WinIpcReceive(int handle, out byte[] buffer)
		{
			// On failure the buffer stays null. A zero length gives an empty array.
			buffer = null;

			int length = 0;
			IntPtr ptr = IntPtr.Zero;
			SfResult res = WinIpcReceive(handle, out ptr, out length);
			if (res == 0)
			{
				byte[] bytes = new byte[length];
				// The bytes are copied into managed memory before WinIpcReleaseMemory, because the
				// pointer is no longer valid after the release.
				Marshal.Copy(ptr, bytes, 0, bytes.Length);
				buffer = bytes;
				WinIpcReleaseMemory(ptr);
			}

			return res;
		}

		/// <summary>
		/// Receive a message from the MeldaRix Client UI via the MeldaRix.Client.Windows.Ipc.dll library
		/// when done processing the message prior to the return, the underlying memory must be destroyed in the
		/// MeldaRix.Client.Windows.Ipc.dll as a call to overriding ReleaseRequestMemory is called
		/// <see cref="WinIpcReleaseMemory"/>
		/// </summary>
		/// <param name="handle">the reconnect handle for IPC</param>
		/// <param name="buffer">the byte array returned from the UI that is the response (as a string message) to our last request</param>
		/// <returns>SfResult.SFERR_OK for success</returns>
		internal static SfResult WinIpcReceiveString(int handle, out string buffer)
		{
			// On failure the result stays empty. The native memory is released only when the
			// receive succeeded.
			buffer = string.Empty;

			int length = 0;
			IntPtr ptr = IntPtr.Zero;
			SfResult res = WinIpcReceive(handle, out ptr, out length);
			if (res == 0)
			{
				byte[] result = new byte[length];
				Marshal.Copy(ptr, result, 0, result.Length);
				// The payload is decoded as UTF-8 so that trailing null terminators can then be
				// trimmed, for example "ok\0" becomes "ok".
				var msg = Encoding.UTF8.GetString(result);
				msg = msg.TrimEnd('\0'); //TrimEnd accepts an array of characters to be trimmed off the end of the message
				buffer = msg;
				WinIpcReleaseMemory(ptr);
			}

			return res;
		}
	}
}
