using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using ZensaRo;

public class PridaZaTests
{
    private readonly PridaZaImpl mModule;

    public PridaZaTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder()); // local storage of this test's own
        mModule = new();
    }

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    private static WebRegistration Login(params RegistrationField[] pFields) => new() { mName = "Mail", mFormName = "login",
        mFrameUrl = "https://mail.test/", mIsLaunchable = true, mAutoSubmit = AutoSubmitType.MOUSE_CLICK, mSubmitElementId = "go", mFields = new(pFields) };

    private static WebField Field(string pName, FieldType pType, FillType pFill, string pText = "") =>
        new() { mFieldName = pName, mFieldType = pType, mFillType = pFill, mFieldText = pText };

    private static string[] Names(ArrayList pList) => pList.Cast<object>().Select(x => (x as Registration)?.mName ?? ((RegistrationFolder)x).mName).ToArray();

    [Fact]
    public void FoldersAreCreatedFoundRenamedMovedAndDeleted()
    {
        RegistrationFolder a = mModule.CreateSubfolder(null, "A"), b = mModule.CreateSubfolder("", "B"), c = mModule.CreateSubfolder(a.mGuid, "C");
        Assert.Same(c, mModule.GetFolder(c.mGuid));
        Assert.True(mModule.AddSubfolder(a.mGuid, new() { mGuid = "d", mSubfolders = new() }));
        Assert.True(mModule.RenameSubfolder(a.mGuid, 1, "D"));
        Assert.Equal("D", mModule.GetFolder("d").mName);
        Assert.True(mModule.MoveSubfolder(null, 0, 1));
        Assert.Equal(new[] { "B", "A" }, Names(mModule.GetRootFolder().mSubfolders));
        Assert.True(mModule.DeleteSubfolder(null, 1));
        Assert.Null(mModule.GetFolder(c.mGuid));
    }

    [Fact]
    public void UnknownFolderOrIndexOutOfRangeChangesNothing()
    {
        var a = mModule.CreateSubfolder(null, "A");
        mModule.AddRegistration(a.mGuid, Login());
        Assert.Null(mModule.GetFolder("unknown"));
        Assert.Null(mModule.CreateSubfolder("unknown", "B"));
        Assert.False(mModule.AddRegistration("unknown", Login()));
        Assert.False(mModule.RenameSubfolder(null, 1, "B"));
        Assert.False(mModule.MoveSubfolder(null, 0, 1));
        Assert.Equal(new[] { "A" }, Names(mModule.GetRootFolder().mSubfolders));
        Assert.Single(a.mRegistrations);
    }

    [Fact]
    public void RegistrationsAreAddedFoundUpdatedMovedAndDeleted()
    {
        var a = mModule.CreateSubfolder(null, "A");
        WebRegistration first = Login(), second = Login();
        second.mGuid = "kept";
        Assert.True(mModule.AddRegistration(a.mGuid, first) && mModule.AddRegistration(a.mGuid, second));
        Assert.NotEmpty(first.mGuid);
        Assert.Same(second, mModule.GetRegistration("kept"));
        Assert.True(mModule.MoveRegistration(a.mGuid, 1, 0));
        Assert.True(mModule.UpdateRegistration(a.mGuid, 1, new DlgRegistration { mName = "Dialog" }));
        Assert.Equal(new[] { "Mail", "Dialog" }, Names(a.mRegistrations));
        Assert.True(mModule.DeleteRegistration(a.mGuid, 0));
        Assert.Null(mModule.GetRegistration("kept"));
    }

    [Fact]
    public void NamesAreTrimmedAndValidated()
    {
        mModule.CreateSubfolder(null, "Work");
        mModule.AddRegistration(null, Login());
        string name = "  Bank ";
        Assert.Equal(ValidationResult.SUCCESS, mModule.GetValidRegistrationName(null, null, ref name));
        Assert.Equal("Bank", name);
        Assert.Equal(ValidationResult.GENERAL_FAILURE, mModule.GetValidSubfolderName("unknown", null, ref name));
        Func<string, string, ValidationResult> reg = (n, old) => mModule.GetValidRegistrationName(null, old, ref n);
        Func<string, string, ValidationResult> sub = (n, old) => mModule.GetValidSubfolderName(null, old, ref n);
        Assert.Equal(ValidationResult.EMPTY_NAME, reg("   ", null));
        Assert.Equal(ValidationResult.WRONG_CHARACTERS, sub("a:b", null));
        Assert.Equal(ValidationResult.WRONG_FORMAT, reg("Bank.", null));
        Assert.Equal(ValidationResult.NAME_EXISTS, reg(" mail", null));
        Assert.Equal(ValidationResult.SUCCESS, reg("MAIL", "Mail"));
        Assert.Equal(ValidationResult.NAME_EXISTS, sub("work", "Mail"));
        Assert.Equal(ValidationResult.SUCCESS, sub("Mail", null));
    }

    [Fact]
    public void WrittenChangesAreLoadedAndUnwrittenOnesCancelled()
    {
        mModule.AddRegistration(mModule.CreateSubfolder(null, "A").mGuid, Login(Field("user", FieldType.TEXTFIELD, FillType.FILL_TEXT, "alice")));
        mModule.AddRegistration(null, new DlgRegistration { mFields = new() { new DlgField { mFieldName = "pin", mRect = new System.Drawing.Rectangle() } } });
        mModule.WriteChanges();
        mModule.CreateSubfolder(null, "B");
        mModule.CancelChanges();
        Assert.Equal(new[] { "A" }, Names(mModule.GetRootFolder().mSubfolders));
        var loaded = new PridaZaImpl().GetRootFolder();
        Assert.Equal("alice", ((WebField)((Registration)((RegistrationFolder)loaded.mSubfolders[0]).mRegistrations[0]).mFields[0]).mFieldText);
        Assert.Equal("pin", ((DlgField)((Registration)loaded.mRegistrations[0]).mFields[0]).mFieldName);
    }

    [Fact]
    public void PassportKeepsItsOwnRegistrations()
    {
        string folder = TempFolder();
        var passport = Marshal.StringToHGlobalUni(folder);
        mModule.SetPassport(passport);
        mModule.CreateSubfolder(null, "Token");
        mModule.WriteChanges();
        Assert.True(File.Exists(Path.Combine(folder, "Registrations.xml")));
        var other = new PridaZaImpl();
        Assert.Empty(other.GetRootFolder().mSubfolders);
        other.SetPassport(passport);
        Assert.Equal(new[] { "Token" }, Names(other.GetRootFolder().mSubfolders));
        other.SetPassport(IntPtr.Zero);
        Assert.Empty(other.GetRootFolder().mSubfolders);
    }

    [Fact]
    public void OtpFieldNamesAreCollected()
    {
        var otp = Login(Field("user", FieldType.TEXTFIELD, FillType.FILL_TEXT), Field("code", FieldType.TEXTFIELD, FillType.ASK_OTP),
            Field("remember", FieldType.TWOSTATECHECKBOX, FillType.FILL_TEXT));
        otp.mFlags = RegFlags.IS_OTP;
        mModule.AddRegistration(null, otp);
        mModule.AddRegistration(mModule.CreateSubfolder(null, "A").mGuid, Login(Field("login", FieldType.TEXTFIELD, FillType.FILL_TEXT),
            Field("token", FieldType.PASSWORD, FillType.FILL_OTP), Field("code", FieldType.TEXTFIELD, FillType.FILL_OTP)));
        Assert.Equal(new[] { "user" }, mModule.GetOtpUserfieldNames().Cast<string>());
        Assert.Equal(new[] { "code", "token" }, mModule.GetOtpPassfieldNames().Cast<string>());
    }

    [Fact]
    public void ExportIsImportedWithItsPasswordOnly()
    {
        var a = mModule.CreateSubfolder(null, "A");
        mModule.CreateSubfolder(a.mGuid, "B");
        mModule.AddRegistration(a.mGuid, Login(Field("user", FieldType.TEXTFIELD, FillType.FILL_TEXT, "alice")));
        byte[] bytes = mModule.ExportRegistrations(a, "secret", 2);
        var back = mModule.ImportRegistrations(bytes, "secret");
        Assert.Equal(new[] { "B" }, Names(back.mSubfolders));
        Assert.Equal("alice", ((WebField)((Registration)back.mRegistrations[0]).mFields[0]).mFieldText);
        Assert.Null(mModule.ImportRegistrations(bytes, "wrong"));
        Assert.Null(mModule.ImportRegistrations(System.Text.Encoding.UTF8.GetBytes("these bytes are no export at all"), "secret"));
    }
}
