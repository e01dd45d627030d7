/*
 * Implements the module's registration store and form filling on top of three native faces. The
 * core face's object is the root folder, the wizard face's object is the shared desktop window
 * list, and the remote-storage face's object is the passport folder. The registrations are kept as
 * one XML file, either in the user's application-data folder or in the passport folder.
 * SetPassport picks the location and reloads from it, which discards unsaved edits. Folder and
 * registration edits go through Change, export and import wrap the XML in password-based AES, and
 * filling and launching find windows through the wizard and hand them to the core's Fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ZensaRo;

public unsafe partial class PridaZaImpl
{
	// the registrations as kept in storage and sent to the sync server
	private static readonly XmlSerializer sSerializer = new(typeof(RegistrationFolder),
		new[] { typeof(WebRegistration), typeof(DlgRegistration), typeof(WebField), typeof(DlgField), typeof(WebOptionElement) });

	private ValmeTo.Core* Core => mpCore.op_MemberSelection();
	private ValmeTo.RegWizard* Wizard => mpRegWizard.op_MemberSelection();

	public PridaZaImpl()
	{
		// The core starts with no root; the SetPassport call below loads one, so it must run
		// before any folder method. The wizard gets the static window list, so every instance sees
		// the same windows.
		mpCore = new(NativeModule.CreateFace<ValmeTo.Core>(null));
		mpRegWizard = new(NativeModule.CreateFace<ValmeTo.RegWizard>(Desktop.Windows));
		mpRemoteStorage = new(NativeModule.CreateFace<ValmeTo.RemoteStorage>(null));
		SetPassport(IntPtr.Zero);
	}

	/// <summary>
	/// A zero pointer selects local storage and leaves the passport folder null; otherwise the
	/// UTF-16 string behind the pointer becomes the storage folder.
	/// </summary>
	public void SetPassport(IntPtr npPassport)
	{
		mUseLocalStorage = npPassport == IntPtr.Zero;
		mpRemoteStorage.op_MemberSelection()->Folder = Marshal.PtrToStringUni(npPassport);
		CancelChanges();
	}

	/// <summary>
	/// Local storage is ApplicationData/ZensaRo/Registrations.xml; with a passport it is the
	/// passport folder plus Registrations.xml.
	/// </summary>
	private string StoragePath() => Path.Combine(mUseLocalStorage
		? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZensaRo")
		: mpRemoteStorage.op_MemberSelection()->Folder, "Registrations.xml");

	public void WriteChanges()
	{
		// The folder is created first because File.Create fails when the directory is missing; the
		// file is then truncated and rewritten with the whole tree.
		Directory.CreateDirectory(Path.GetDirectoryName(StoragePath()));
		using var stream = File.Create(StoragePath());
		sSerializer.Serialize(stream, GetRootFolder());
	}

	public void CancelChanges()
	{
		// With no file yet, the stream is null, `using` skips disposal, and the root becomes a new
		// empty folder named "" with a fresh guid.
		using var stream = File.Exists(StoragePath()) ? File.OpenRead(StoragePath()) : null;
		Core->Root = stream == null ? NewFolder("") : (RegistrationFolder)sSerializer.Deserialize(stream);
	}

	private static RegistrationFolder NewFolder(string pName) =>
		new() { mName = pName, mGuid = Guid.NewGuid().ToString(), mSubfolders = new(), mRegistrations = new() };

	/// <summary>
	/// Depth-first in pre-order, each folder before its subfolders: root{A{C}, B} yields root, A,
	/// C, B.
	/// </summary>
	private static IEnumerable<RegistrationFolder> Tree(RegistrationFolder pFolder) =>
		new[] { pFolder }.Concat(pFolder.mSubfolders.Cast<RegistrationFolder>().SelectMany(Tree));

	/// <summary>
	/// Follows Tree's order, so where two registrations share a guid (after importing an export
	/// back), lookups find the one met first.
	/// </summary>
	private IEnumerable<Registration> Registrations() => Tree(GetRootFolder()).SelectMany(f => f.mRegistrations.Cast<Registration>());

	// false, changing nothing, for an unknown folder or an index out of range
	private bool Change(string pFolderId, bool bSubfolders, Action<ArrayList> pAction, params uint[] pIndices)
	{
		// A null or empty id means the root. Indices are checked against the chosen list, and
		// AddSubfolder and AddRegistration pass none, so for them only the folder is checked.
		var folder = GetFolder(pFolderId);
		var list = bSubfolders ? folder?.mSubfolders : folder?.mRegistrations;
		if (list == null || pIndices.Any(i => i >= list.Count))
			return false;
		pAction(list);
		return true;
	}

	private static void Move(ArrayList pList, uint iOldIndex, uint iNewIndex)
	{
		// The new index counts in the list after removal: [a,b,c] moved from 0 to 2 gives [b,c,a],
		// and from 2 to 0 gives [c,a,b].
		var item = pList[(int)iOldIndex];
		pList.RemoveAt((int)iOldIndex);
		pList.Insert((int)iNewIndex, item);
	}

	public RegistrationFolder GetRootFolder() => Core->Root;

	/// <summary>
	/// The root is also matched by its own guid; an unknown id gives null.
	/// </summary>
	public RegistrationFolder GetFolder(string pFolderId) =>
		string.IsNullOrEmpty(pFolderId) ? GetRootFolder() : Tree(GetRootFolder()).FirstOrDefault(f => f.mGuid == pFolderId);

	public RegistrationFolder CreateSubfolder(string pFolderId, string pSubfolderName)
	{
		var folder = NewFolder(pSubfolderName);
		// The new folder is returned only when its parent exists; otherwise nothing is added and
		// null comes back.
		return AddSubfolder(pFolderId, folder) ? folder : null;
	}

	public bool AddSubfolder(string pFolderId, RegistrationFolder pFolder) => Change(pFolderId, true, l => l.Add(pFolder));

	public bool RenameSubfolder(string pFolderId, uint iIndex, string pFolderName) =>
		Change(pFolderId, true, l => ((RegistrationFolder)l[(int)iIndex]).mName = pFolderName, iIndex);

	public bool DeleteSubfolder(string pFolderId, uint iIndex) => Change(pFolderId, true, l => l.RemoveAt((int)iIndex), iIndex);

	public bool MoveSubfolder(string pFolderId, uint iOldIndex, uint iNewIndex) =>
		Change(pFolderId, true, l => Move(l, iOldIndex, iNewIndex), iOldIndex, iNewIndex);

	/// <summary>
	/// The replacement is stored as given and keeps whatever guid it has, unlike AddRegistration.
	/// </summary>
	public bool UpdateRegistration(string pFolderId, uint iIndex, Registration pReg) =>
		Change(pFolderId, false, l => l[(int)iIndex] = pReg, iIndex);

	public bool AddRegistration(string pFolderId, Registration pReg) => Change(pFolderId, false, l =>
	{
		// An existing guid is kept, so GetRegistration and window lookups can reach the
		// registration by it after saving and reloading.
		if (string.IsNullOrEmpty(pReg.mGuid))
			pReg.mGuid = Guid.NewGuid().ToString();
		l.Add(pReg);
	});

	public bool MoveRegistration(string pFolderId, uint iOldIndex, uint iNewIndex) =>
		Change(pFolderId, false, l => Move(l, iOldIndex, iNewIndex), iOldIndex, iNewIndex);

	public bool DeleteRegistration(string pFolderId, uint iIndex) => Change(pFolderId, false, l => l.RemoveAt((int)iIndex), iIndex);

	public Registration GetRegistration(string pId) => Registrations().FirstOrDefault(r => r.mGuid == pId);

	/// <summary>
	/// Names are compared only with the other registrations of the same folder, and a registration
	/// keeps its own name through pOldName.
	/// </summary>
	public ValidationResult GetValidRegistrationName(string pFolderId, string pOldName, ref string pName) =>
		Validate(GetFolder(pFolderId)?.mRegistrations.Cast<Registration>().Select(r => r.mName), pOldName, ref pName);

	public ValidationResult GetValidSubfolderName(string pFolderId, string pOldName, ref string pName) =>
		Validate(GetFolder(pFolderId)?.mSubfolders.Cast<RegistrationFolder>().Select(f => f.mName), pOldName, ref pName);

	// pNames: those beside pName, null for an unknown folder
	private static ValidationResult Validate(IEnumerable<string> pNames, string pOldName, ref string pName)
	{
		// The trimmed name is written back even when validation fails. Checks run in order:
		// unknown folder, empty, forbidden character, trailing dot, then a case-insensitive
		// duplicate other than pOldName, so "MAIL" passes when the old name is "Mail".
		string name = pName = pName.Trim();
		return pNames == null ? ValidationResult.GENERAL_FAILURE
			: name.Length == 0 ? ValidationResult.EMPTY_NAME
			: name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0 ? ValidationResult.WRONG_CHARACTERS
			: name.EndsWith(".") ? ValidationResult.WRONG_FORMAT
			: pNames.Any(n => n != pOldName && string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ? ValidationResult.NAME_EXISTS
			: ValidationResult.SUCCESS;
	}

	private static bool IsOtp(RegistrationField pField) => pField.mFillType is FillType.FILL_OTP or FillType.ASK_OTP;

	/// <summary>
	/// Each name is listed once, in the order it is first met across the tree.
	/// </summary>
	private ArrayList FieldNames(Func<Registration, bool> pRegs, Func<RegistrationField, bool> pFields) =>
		new(Registrations().Where(pRegs).SelectMany(r => r.mFields.Cast<RegistrationField>()).Where(pFields).Select(f => f.mFieldName).Distinct().ToArray());

	/// <summary>
	/// Text fields filled normally in registrations flagged as OTP.
	/// </summary>
	public ArrayList GetOtpUserfieldNames() =>
		FieldNames(r => (r.mFlags & RegFlags.IS_OTP) != 0, f => f.mFieldType == FieldType.TEXTFIELD && !IsOtp(f));

	public ArrayList GetOtpPassfieldNames() => FieldNames(r => true, IsOtp);

	// AES under a key and IV derived from the password and the salt (PBKDF2, SHA-256)
	private static Aes Cipher(string pPassword, byte[] pSalt)
	{
		// The same password and salt always derive the same 32-byte key followed by the 16-byte
		// IV, which lets import rebuild the cipher from the salt stored in the export.
		using var key = new Rfc2898DeriveBytes(pPassword, pSalt, 600000, HashAlgorithmName.SHA256);
		var aes = Aes.Create();
		(aes.Key, aes.IV) = (key.GetBytes(32), key.GetBytes(16));
		return aes;
	}

	// the version (four bytes), the salt (16), then the cipher text of the folder's XML
	public byte[] ExportRegistrations(RegistrationFolder pFolder, string pPassword, uint version)
	{
		// A fresh random salt for each export, so two exports of the same folder differ.
		var salt = new byte[16];
		new RNGCryptoServiceProvider().GetBytes(salt);
		var xml = new MemoryStream();
		sSerializer.Serialize(xml, pFolder);
		// The version uses the machine's byte order. The AES defaults are CBC with PKCS7 padding,
		// so 1000 bytes of XML become 1008 bytes of cipher text and 1028 bytes in all.
		return BitConverter.GetBytes(version).Concat(salt).Concat(Cipher(pPassword, salt).CreateEncryptor().TransformFinalBlock(xml.ToArray(), 0, (int)xml.Length)).ToArray();
	}

	public RegistrationFolder ImportRegistrations(byte[] bytes, string pPassword)
	{
		try
		{
			// The first four bytes, the version, are skipped; the salt is read from bytes 4 to 19
			// and the cipher text from byte 20 on.
			var xml = Cipher(pPassword, bytes.Skip(4).Take(16).ToArray()).CreateDecryptor().TransformFinalBlock(bytes, 20, bytes.Length - 20);
			return (RegistrationFolder)sSerializer.Deserialize(new MemoryStream(xml));
		}
		// a wrong password, or no export (Mono reports a cipher text of a wrong length as an ArgumentException)
		catch (Exception e) when (e is CryptographicException or ArgumentException or InvalidOperationException)
		{
			// A wrong key fails on the padding, or yields bytes that the XmlSerializer rejects
			// with an InvalidOperationException; either way null comes back.
			return null;
		}
	}

	/// <summary>
	/// Only the first handle counts; an empty list or an unknown handle gives null, which Fill
	/// reports as WINDOW_NOT_FOUND.
	/// </summary>
	private Desktop.Window Window(ArrayList pWindowHandle) =>
		pWindowHandle.Count == 0 ? null : Wizard->Find((IntPtr)pWindowHandle[0]);

	public uint TestRegistration(ArrayList pWindowHandle, Registration pReg, uint iFlags) =>
		Core->Fill(Window(pWindowHandle), pReg, iFlags);

	private static string UrlOf(WebRegistration pReg) => pReg.mUrl == FrameUsage.USE_FRAMESET ? pReg.mFrameSetUrl : pReg.mFrameUrl;

	public uint LaunchRegistration(Registration pReg, uint iFlags)
	{
		// The disabled check comes first so that no window is opened while the module is off; only
		// web registrations can be launched.
		if (Core->mDisabled || !pReg.mIsLaunchable || pReg is not WebRegistration web)
			return ZensaRo.LaunchRegistration.FAILURE;
		// A null browser opens the default browser.
		bool defaultBrowser = (iFlags & ZensaRo.LaunchRegistration.FLAG_USEDEFBROWSER) != 0 || string.IsNullOrEmpty(web.mBrowser);
		uint result = TestRegistration(new() { Desktop.Open(UrlOf(web), defaultBrowser ? null : web.mBrowser) }, pReg, iFlags | TestResult.FLAG_NEWWIN);
		// A delayed fill still counts as a launch, since the page was opened and only the fields
		// left for the user remain.
		return result == TestResult.REPLAYED || result == TestResult.REPLAY_DELAYED ? ZensaRo.LaunchRegistration.SUCCESS : ZensaRo.LaunchRegistration.FAILURE;
	}

	// the open windows that show the registration
	private IEnumerable<Desktop.Window> WindowsOf(Registration pReg) => Wizard->Windows.Where(w =>
		pReg is WebRegistration web ? w.mUrl == UrlOf(web) : pReg is DlgRegistration dlg && w.mClass == dlg.mClass && w.mCaption == dlg.mCaption);

	/// <summary>
	/// The handles are boxed IntPtr values, so callers unpack them with Cast&lt;IntPtr&gt;.
	/// </summary>
	private static ArrayList Handles(IEnumerable<Desktop.Window> pWindows) => new(pWindows.Select(w => (object)w.mHandle).ToArray());

	/// <summary>
	/// For an unknown guid the registration is null, which matches no window, so the list is empty.
	/// </summary>
	public ArrayList GetWindowForRegistration(string pGuid) => Handles(WindowsOf(GetRegistration(pGuid)));

	public ArrayList GetRegisteredWindow(string pGuid)
	{
		var reg = GetRegistration(pGuid);
		// At most one window: the first showing the registration that also holds its form or
		// dialog container.
		return Handles(WindowsOf(reg).Where(w => w.mContainers.ContainsKey(ValmeTo.Core.ContainerOf(reg))).Take(1));
	}

	public ArrayList GetFormDetails(ArrayList pWindowHandle) => Wizard->GetForms(Window(pWindowHandle));

	public ArrayList GetFieldDetails(ArrayList pWindowHandle, String pContainerId, uint nFlags) =>
		Wizard->GetFields(Window(pWindowHandle), pContainerId, nFlags);

	public string GetUrl(IntPtr window) => Wizard->Find(window)?.mUrl;

	public string GetDocumentTitle(IntPtr window) => Wizard->Find(window)?.mTitle;

	/// <summary>
	/// Each call flips the flag. A new instance starts enabled because its face was zeroed.
	/// </summary>
	public void ModuleEnabledDisabled() => Core->mDisabled ^= true;
}
