/*
 * The Windows shell's COM types that Core's shortcuts and FolderPicker use. Each interface lists
 * its methods in the shell's own vtable order, up to the last one Setup calls; the methods before
 * that are there only to keep the slots in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RingfallSetup {
	// === Shortcuts ============================================================

	[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellLinkW {
		/// <summary>
		/// Each slot follows the three IUnknown methods the runtime places ahead of any
		/// InterfaceIsIUnknown interface, so GetPath is the fourth entry, and calls go by position
		/// rather than by name. The shell writes up to cch characters into the StringBuilder, so
		/// its capacity must be at least cch.
		/// </summary>
		void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, uint flags);
		void GetIDList(out IntPtr idList);
		void SetIDList(IntPtr idList);
		void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
		void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
		void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
		void GetHotkey(out short hotkey);
		void SetHotkey(short hotkey);
		void GetShowCmd(out int showCmd);
		void SetShowCmd(int showCmd);
		void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int cch, out int icon);
		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
		void Resolve(IntPtr hwnd, uint flags);
		/// <summary>
		/// SetPath is the last slot declared here, so calling a later shell method means declaring
		/// every method in between, in order.
		/// </summary>
		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
	}

	/// <summary>
	/// Creating this class with new makes the runtime create the shell's link object through COM,
	/// which is then cast to IShellLinkW.
	/// </summary>
	[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
	class ShellLink { }

	// === The folder dialog ====================================================

	[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItem {
		void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
		void GetParent(out IShellItem parent);
		/// <summary>
		/// The name comes back as an IntPtr because the shell allocates it. The caller reads it
		/// with Marshal.PtrToStringUni and must free it with CoTaskMemFree.
		/// </summary>
		void GetDisplayName(uint sigdn, out IntPtr name);
	}

	/// <summary>IModalWindow's Show, then IFileDialog's methods in order up to GetResult.</summary>
	[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IFileOpenDialog {
		/// <summary>
		/// PreserveSig hands back the HRESULT instead of throwing, so a cancelled dialog is a
		/// non-zero value the caller checks, not a COMException.
		/// </summary>
		[PreserveSig] int Show(IntPtr parent);
		void SetFileTypes(uint count, IntPtr filterSpec);
		void SetFileTypeIndex(uint index);
		void GetFileTypeIndex(out uint index);
		void Advise(IntPtr events, out uint cookie);
		void Unadvise(uint cookie);
		void SetOptions(uint options);
		void GetOptions(out uint options);
		void SetDefaultFolder(IShellItem folder);
		void SetFolder(IShellItem folder);
		void GetFolder(out IShellItem folder);
		void GetCurrentSelection(out IShellItem item);
		void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
		/// <summary>
		/// Like GetDisplayName, this returns shell-allocated memory that the caller frees.
		/// </summary>
		void GetFileName(out IntPtr name);
		void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
		void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
		void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
		/// <summary>
		/// GetResult only has an item after Show has returned success.
		/// </summary>
		void GetResult(out IShellItem item);
	}

	/// <summary>
	/// new on this class creates the shell's open dialog, which is then cast to IFileOpenDialog.
	/// </summary>
	[ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
	class FileOpenDialogCom { }
}
