/*
 * Runs a round trip through the module: it opens a page with a login form and builds a
 * registration from copies of its fields. It saves the registration under a passport folder, and a
 * second module instance reloads it from that folder. That instance exports the Mail folder under
 * a password, imports it back and fills the page.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZensaRo;

// The host application's part: it loads the module, hands it the signed-in user's passport and calls PridaZa.
class Program
{
	static string Join<T>(ArrayList pList, Func<T, string> pText) => string.Join(", ", pList.Cast<T>().Select(pText));

	static void Main()
	{
		// the user opens a login page in a stand-in browser
		Desktop.Pages["https://mail.example/"] = () => new() { mTitle = "Webmail", mContainers = { ["login"] = new() {
			new WebField { mFieldName = "user", mFieldType = FieldType.TEXTFIELD }, new WebField { mFieldName = "pass", mFieldType = FieldType.PASSWORD } } } };
		IntPtr window = Desktop.Open("https://mail.example/", null);

		// The passport is a folder path in unmanaged UTF-16 memory; a fresh temporary folder means
		// the first module starts with an empty root.
		IntPtr passport = Marshal.StringToHGlobalUni(Path.Combine(Path.GetTempPath(), "zensaro-" + Guid.NewGuid()));
		PridaZa module = new PridaZaImpl();
		module.SetPassport(passport);
		// The fields come back as copies, so the texts set below go into the registration and
		// leave the page's own fields untouched until it is filled.
		var fields = module.GetFieldDetails(new ArrayList { window }, "login", DetailFlags.FLAG_TEXT);
		((WebField)fields[0]).mFieldText = "alice";
		((WebField)fields[1]).mFieldText = "secret";
		var reg = new WebRegistration { mName = module.GetDocumentTitle(window), mFormName = "login", mFrameSetUrl = module.GetUrl(window),
			mFields = fields, mAutoSubmit = AutoSubmitType.ENTER_KEYPRESS };
		var mail = module.CreateSubfolder(null, "Mail");
		module.AddRegistration(mail.mGuid, reg);
		module.WriteChanges();

		// A second instance on the same passport reads the file just written, so it finds Mail and
		// its registration by their guids.
		PridaZa host = new PridaZaImpl();
		host.SetPassport(passport);
		byte[] export = host.ExportRegistrations(host.GetFolder(mail.mGuid), "secret", 1); // what the host sends to the sync server
		// The imported folder joins the root beside the loaded Mail folder, so two folders named
		// Mail are printed.
		host.AddSubfolder(null, host.ImportRegistrations(export, "secret"));
		Console.WriteLine("Saved, exported and imported back: "
			+ Join<RegistrationFolder>(host.GetRootFolder().mSubfolders, f => f.mName + " [" + Join<Registration>(f.mRegistrations, r => r.mName) + "]"));

		uint result = host.TestRegistration(host.GetRegisteredWindow(reg.mGuid), host.GetRegistration(reg.mGuid), 0);
		Console.WriteLine("Filled with result " + result + ", submitted by " + Desktop.Windows[0].mSubmitted + ": "
			+ Join<WebField>(Desktop.Windows[0].mContainers["login"], f => f.mFieldName + "=" + f.mFieldText));
	}
}
