/*
 * Exercises PridaZaImpl through xUnit tests. They cover folder and registration editing, name
 * validation, saving and cancelling, passport storage, OTP field names, encrypted export and
 * import, window lookup, and filling and launching. xUnit builds a new test class instance for
 * each test. The constructor gives each test its own local storage folder and an empty desktop
 * window list, and builds a module with one subfolder "A" in the root.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using ZensaRo;
using static Xunit.Assert;
using static ZensaRo.FieldType;
using static ZensaRo.FillType;
using static ZensaRo.TestResult;
using static ZensaRo.ValidationResult;

public class PridaZaTests
{
	private readonly PridaZaImpl mModule;
	private readonly RegistrationFolder mFolder; // "A", in the root

	public PridaZaTests()
	{
		// This must come before the module is built, because the constructor loads local storage
		// at once. On Unix, .NET maps ApplicationData to XDG_CONFIG_HOME, so each test reads and
		// writes its own empty folder.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder()); // local storage of this test's own
		mModule = new();
		mFolder = mModule.CreateSubfolder(null, "A");
		// The window list is static and shared by every module, so windows left by another test
		// would be found here.
		Desktop.Windows.Clear();
	}

	private static string TempFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

	private static WebRegistration Login(params RegistrationField[] pFields) => new() { mName = "Mail", mFormName = "login",
		mFrameSetUrl = "https://mail.test/", mIsLaunchable = true, mAutoSubmit = AutoSubmitType.MOUSE_CLICK, mSubmitElementId = "go", mFields = new(pFields) };

	private static WebField Field(string pName, FieldType pType, FillType pFill = FILL_TEXT, string pText = "") =>
		new() { mFieldName = pName, mFieldType = pType, mFillType = pFill, mFieldText = pText };

	// a browser window showing a login form
	private static Desktop.Window Page() => new() { mUrl = "https://mail.test/", mTitle = "Mail",
		mContainers = { ["login"] = new() { Field("user", TEXTFIELD), Field("remember", TWOSTATECHECKBOX), Field("go", BUTTON) } } };

	private static string[] Names(RegistrationFolder pFolder) => pFolder.mSubfolders.Cast<RegistrationFolder>().Select(f => f.mName).ToArray();

	[Fact]
	public void FoldersAreManaged()
	{
		// An empty id means the root, giving root [A, B].
		mModule.CreateSubfolder("", "B");
		True(mModule.AddSubfolder(mFolder.mGuid, new() { mGuid = "c", mSubfolders = new() }) && mModule.RenameSubfolder(mFolder.mGuid, 0, "C"));
		Equal("C", mModule.GetFolder("c").mName);
		// Moving index 0 to 1 turns root [A, B] into [B, A], and deleting index 1 removes A.
		True(mModule.MoveSubfolder(null, 0, 1) && mModule.DeleteSubfolder(null, 1));
		Null(mModule.CreateSubfolder("unknown", "D"));
		// With only B left, index 1 is out of range, so nothing moves.
		False(mModule.MoveSubfolder(null, 0, 1));
		Equal(new[] { "B" }, Names(mModule.GetRootFolder()));
	}

	[Fact]
	public void RegistrationsAreManaged()
	{
		WebRegistration first = Login(), second = Login();
		string a = mFolder.mGuid;
		// After the move the folder holds [second, first].
		True(mModule.AddRegistration(a, first) && mModule.AddRegistration(a, second) && mModule.MoveRegistration(a, 1, 0));
		Same(second, mModule.GetRegistration(second.mGuid));
		NotEqual(first.mGuid, second.mGuid);
		// Index 1 is now first, which is replaced by a dialog registration; deleting index 0 drops
		// second, leaving only the dialog.
		True(mModule.UpdateRegistration(a, 1, new DlgRegistration()) && mModule.DeleteRegistration(a, 0));
		False(mModule.AddRegistration("unknown", first));
		IsType<DlgRegistration>(Single(mFolder.mRegistrations));
	}

	[Fact]
	public void NamesAreTrimmedAndValidated()
	{
		mModule.AddRegistration(null, Login());
		string name = " Bank ", folder = " a";
		Equal((SUCCESS, "Bank"), (mModule.GetValidRegistrationName(null, null, ref name), name));
		// " a" trims to "a", which matches folder "A" when case is ignored.
		Equal(NAME_EXISTS, mModule.GetValidSubfolderName(null, null, ref folder));
		Func<string, string, ValidationResult> valid = (n, old) => mModule.GetValidRegistrationName(old == "?" ? "unknown" : null, old, ref n);
		// In order: "?" picks an unknown folder; blanks trim to empty; ':' is forbidden; a
		// trailing dot is refused; "mail" matches "Mail" when case is ignored; "MAIL" passes
		// because the old name "Mail" is left out of the comparison.
		Equal(new[] { GENERAL_FAILURE, EMPTY_NAME, WRONG_CHARACTERS, WRONG_FORMAT, NAME_EXISTS, SUCCESS },
			new[] { valid("A", "?"), valid("  ", null), valid("a:b", null), valid("Bank.", null), valid("mail", null), valid("MAIL", "Mail") });
	}

	[Fact]
	public void ChangesAreWrittenOrCancelled()
	{
		mModule.WriteChanges();
		mModule.CreateSubfolder(null, "B");
		// Reloading from the file drops B, which was never written.
		mModule.CancelChanges();
		Equal(new[] { "A" }, Names(mModule.GetRootFolder()));
		// A fresh instance reads the same local file, since this test's storage location is still
		// in effect.
		Equal(new[] { "A" }, Names(new PridaZaImpl().GetRootFolder()));
	}

	[Fact]
	public void PassportKeepsItsOwnRegistrations()
	{
		var passport = Marshal.StringToHGlobalUni(TempFolder());
		mModule.SetPassport(passport);
		mModule.CreateSubfolder(null, "Token");
		mModule.WriteChanges();
		var other = new PridaZaImpl();
		other.SetPassport(passport);
		Equal(new[] { "Token" }, Names(other.GetRootFolder()));
		// Back on local storage, nothing was written in this test, so the root is a new empty
		// folder.
		other.SetPassport(IntPtr.Zero);
		Empty(other.GetRootFolder().mSubfolders);
	}

	[Fact]
	public void OtpFieldNamesAreCollected()
	{
		var otp = Login(Field("user", TEXTFIELD), Field("code", TEXTFIELD, ASK_OTP), Field("remember", TWOSTATECHECKBOX));
		otp.mFlags = RegFlags.IS_OTP;
		mModule.AddRegistration(null, otp);
		mModule.AddRegistration(null, Login(Field("login", TEXTFIELD), Field("token", PASSWORD, FILL_OTP), Field("code", TEXTFIELD, FILL_OTP)));
		// Only the first registration is flagged as OTP, and of its fields only "user" is a text
		// field without an OTP fill type.
		Equal(new[] { "user" }, mModule.GetOtpUserfieldNames().Cast<string>());
		// OTP fields of any registration count; "code" appears twice but is listed once, in
		// first-seen order.
		Equal(new[] { "code", "token" }, mModule.GetOtpPassfieldNames().Cast<string>());
	}

	[Fact]
	public void ExportIsImportedWithItsPasswordOnly()
	{
		mModule.CreateSubfolder(mFolder.mGuid, "B");
		mModule.AddRegistration(mFolder.mGuid, Login(Field("user", TEXTFIELD, FILL_TEXT, "alice")));
		byte[] bytes = mModule.ExportRegistrations(mFolder, "secret", 2);
		var back = mModule.ImportRegistrations(bytes, "secret");
		Equal(new[] { "B" }, Names(back));
		Equal("alice", ((WebField)((Registration)back.mRegistrations[0]).mFields[0]).mFieldText);
		Null(mModule.ImportRegistrations(bytes, "wrong"));
		// Thirty bytes leave ten bytes of cipher text, less than one AES block, so decryption
		// fails.
		Null(mModule.ImportRegistrations(new byte[30], "secret"));
	}

	[Fact]
	public void WindowsAreReadAndFound()
	{
		var reg = Login();
		var dlg = new DlgRegistration { mClass = "#32770", mCaption = "Sign in" };
		mModule.AddRegistration(null, reg);
		mModule.AddRegistration(null, dlg);
		Desktop.Window page = Page(), dialog = new() { mClass = "#32770", mCaption = "Sign in" };
		Desktop.Windows.AddRange(new[] { page, dialog });
		Equal(("https://mail.test/", "Mail"), (mModule.GetUrl(page.mHandle), mModule.GetDocumentTitle(page.mHandle)));
		Equal("login", ((WinDetails)Single(mModule.GetFormDetails(new() { page.mHandle }))).mId);
		// The button is left out because neither flag covers it.
		var fields = mModule.GetFieldDetails(new() { page.mHandle }, "login", DetailFlags.FLAG_TEXT | DetailFlags.FLAG_CHECK);
		Equal(new[] { "user", "remember" }, fields.Cast<WebField>().Select(f => f.mFieldName));
		// The returned fields are copies, not the page's own objects.
		NotSame(page.mContainers["login"][0], fields[0]);
		Equal(new[] { page.mHandle }, mModule.GetRegisteredWindow(reg.mGuid).Cast<IntPtr>());
		Equal(new[] { dialog.mHandle }, mModule.GetWindowForRegistration(dlg.mGuid).Cast<IntPtr>());
		// The dialog window has no container named by its caption, so it is not a registered
		// window.
		Empty(mModule.GetRegisteredWindow(dlg.mGuid));
	}

	[Fact]
	public void RegistrationIsFilledByTheRules()
	{
		var page = Page();
		Desktop.Windows.Add(page);
		var handles = new ArrayList { page.mHandle };
		var fields = page.mContainers["login"].Cast<WebField>().ToArray();
		var reg = Login(Field("user", TEXTFIELD, FILL_VARIABLE, "%MAIL_USER%"), Field("remember", TWOSTATECHECKBOX), Field("go", BUTTON, DONT_FILL, "x"));
		((WebField)reg.mFields[1]).mChecked = CheckBoxState.CHECKED;
		Environment.SetEnvironmentVariable("MAIL_USER", "alice");
		// FLAG_DONTFILL reports success after finding every field, but writes nothing.
		Equal(REPLAYED, mModule.TestRegistration(handles, reg, FLAG_DONTFILL));
		Equal("", fields[0].mFieldText);
		Equal(REPLAYED, mModule.TestRegistration(handles, reg, 0));
		// The variable expands to "alice", the checkbox state is copied, the DONT_FILL button
		// keeps its empty text, and the mouse-click submit names the element id.
		Equal(("alice", CheckBoxState.CHECKED, "", "click go"), (fields[0].mFieldText, fields[1].mChecked, fields[2].mFieldText, page.mSubmitted));
		// Clearing empties and unchecks every matched field and does not submit.
		Equal(REPLAYED, mModule.TestRegistration(handles, reg, FLAG_CLEAR));
		Equal(("", CheckBoxState.UNCHECKED), (fields[0].mFieldText, fields[1].mChecked));
		Equal(WINDOW_NOT_FOUND, mModule.TestRegistration(new(), reg, 0));
		reg.mFields[2] = Field("pass", PASSWORD);
		// A field named "pass" is missing from the page, so nothing is filled.
		Equal(REPLAY_FAILED, mModule.TestRegistration(handles, reg, 0));
		reg.mFields[2] = Field("go", BUTTON, ASK_TEXT);
		// ASK_TEXT leaves the button for the user, so the fill is reported as delayed.
		Equal(REPLAY_DELAYED, mModule.TestRegistration(handles, reg, 0));
		reg.mFormName = "other";
		Equal(CONTAINER_NOT_FOUND, mModule.TestRegistration(handles, reg, 0));
	}

	[Fact]
	public void RegistrationIsLaunchedUnlessTheModuleIsOff()
	{
		// Each launch opens a new window built from this page.
		Desktop.Pages["https://mail.test/"] = Page;
		var reg = Login(Field("user", TEXTFIELD, FILL_TEXT, "alice"));
		reg.mBrowser = "firefox";
		Equal(LaunchRegistration.SUCCESS, mModule.LaunchRegistration(reg, 0));
		Equal(LaunchRegistration.SUCCESS, mModule.LaunchRegistration(reg, LaunchRegistration.FLAG_USEDEFBROWSER));
		// The first launch uses the registration's browser; the flag forces the default one,
		// recorded as null.
		Equal(new[] { "firefox", null }, Desktop.Windows.Select(w => w.mClass));
		Equal("alice", ((WebField)Desktop.Windows[0].mContainers["login"][0]).mFieldText);
		// A dialog registration cannot be launched even when it is marked launchable.
		Equal(LaunchRegistration.FAILURE, mModule.LaunchRegistration(new DlgRegistration { mIsLaunchable = true }, 0));
		mModule.ModuleEnabledDisabled();
		Equal(LaunchRegistration.FAILURE, mModule.LaunchRegistration(reg, 0));
		// With the module off, filling fails even though the window and its fields are present.
		Equal(REPLAY_FAILED, mModule.TestRegistration(new() { Desktop.Windows[0].mHandle }, reg, 0));
	}
}
