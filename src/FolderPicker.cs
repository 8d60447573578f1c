/*
 * Shows the system folder-picking dialog and returns the chosen folder as a file-system path, or
 * null when it is dismissed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RingfallSetup {
	static class FolderPicker {
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		static extern void SHCreateItemFromParsingName(string path, IntPtr bc, ref Guid iid, out IShellItem item);

		/// <summary>The system folder dialog. Null when it's cancelled.</summary>
		public static string Pick(IWin32Window owner, string title, string start) {
			// The dialog's COM object is released in the outer finally, on every path.
			IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialogCom();
			try {
				dialog.SetOptions(0x860); // FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST
				dialog.SetTitle(title);
				dialog.SetOkButtonLabel("Choose this folder");
				// A start folder is applied only when it exists, asked for as an IShellItem.
				if (start != null && Directory.Exists(start)) {
					Guid iid = typeof(IShellItem).GUID;
					IShellItem folder;
					SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out folder);
					dialog.SetFolder(folder);
				}
				// Any nonzero result from Show, which is what cancelling gives, returns null.
				if (dialog.Show(owner == null ? IntPtr.Zero : owner.Handle) != 0) return null;
				IShellItem result;
				dialog.GetResult(out result);
				IntPtr name;
				result.GetDisplayName(0x80058000u, out name); // SIGDN_FILESYSPATH
				// The shell allocates the returned string, so it is copied into a managed string
				// before being freed.
				try { return Marshal.PtrToStringUni(name); }
				finally { Marshal.FreeCoTaskMem(name); }
			} finally { Marshal.ReleaseComObject(dialog); }
		}
	}
}
