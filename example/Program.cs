using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using ZensaRo;

// The host application's part: it loads the module, hands it the signed-in user's passport and calls PridaZa.
class Program
{
    static void Print(RegistrationFolder pFolder, string pIndent)
    {
        Console.WriteLine(pIndent + "[" + pFolder.mName + "]");
        foreach (Registration reg in pFolder.mRegistrations)
            Console.WriteLine(pIndent + "  " + reg.mName + " (" + reg.mFields.Count + " fields)");
        foreach (RegistrationFolder sub in pFolder.mSubfolders)
            Print(sub, pIndent + "  ");
    }

    static void Main()
    {
        IntPtr passport = Marshal.StringToHGlobalUni(Path.Combine(Path.GetTempPath(), "zensaro-" + Guid.NewGuid()));
        PridaZa module = new PridaZaImpl();
        module.SetPassport(passport);
        RegistrationFolder mail = module.CreateSubfolder(null, "Mail");
        module.AddRegistration(mail.mGuid, new WebRegistration { mName = "Webmail", mFields = new ArrayList {
            new WebField { mFieldName = "user", mFieldText = "alice", mFieldType = FieldType.TEXTFIELD } } });
        module.WriteChanges();

        PridaZa host = new PridaZaImpl();
        host.SetPassport(passport);
        Console.WriteLine("Saved on the passport:");
        Print(host.GetRootFolder(), "");

        byte[] export = host.ExportRegistrations(host.GetFolder(mail.mGuid), "secret", 1); // what the host sends to the sync server
        host.AddSubfolder(null, host.ImportRegistrations(export, "secret"));
        Console.WriteLine("Exported in " + export.Length + " bytes, imported back:");
        Print(host.GetRootFolder(), "");
    }
}
