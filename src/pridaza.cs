/*
 * Declares the data shapes for web and dialog form registrations and their folders, the code and
 * bit-flag constants used with them, and the PridaZa interface that works on those shapes. Three
 * disposable handle classes each own one native object pointer in mnpFace: a non-zero value means
 * the object is still owned, and Release frees it through NativeModule.FreeFace. Several
 * fixed-size structs lay out native memory exactly and send copy and release calls to NativeModule
 * through raw pointers. The interface uses uint indices into folder lists and ArrayList for
 * collections whose element types the compiler does not check.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Xml.Serialization;
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace msclr
{
    internal struct _detail_class
    {
        /// <summary>
        /// Refers to a non-null string, so returning it marks "true" only by being non-null; the
        /// handles' op_Implicit methods use it against _safe_false.
        /// </summary>
        public static string _safe_true = _detail_class.dummy_struct.dummy_string;
        /// <summary>
        /// Null stands for "false", so callers of op_Implicit test the result against null and
        /// never read its contents.
        /// </summary>
        public static string _safe_false = null;

        public struct dummy_struct
        {
            public static readonly string dummy_string = "";
        }
    }
}

namespace ZensaRo
{
    // AutoFill result codes
    public class TestResult    
    {
        /// <summary>
        /// Plain result codes take the low values 0 to 4. The FLAG_ values below sit at single high
        /// bits, so OR-ing one into a code leaves the code bits unchanged: REPLAY_FAILED |
        /// FLAG_NEWWIN is 0x00200002, and masking with 0xFF gives back 2.
        /// </summary>
        public static uint REPLAYED = 0x00000;
        public static uint REPLAY_DELAYED = 0x00001;
        public static uint REPLAY_FAILED = 0x00002;
        public static uint WINDOW_NOT_FOUND = 0x00003;
        // container is larger than window to be tested (that's why we don't test for container not found )
        public static uint CONTAINER_NOT_FOUND = 0x00004;
        public static uint FLAG_CLEAR = 0x00100000;
        public static uint FLAG_NEWWIN = 0x00200000;
        public static uint FLAG_DONTFILL = 0x00400000;
    }

    // flags for functions like GetRegisteredForms() or GetFormDetails()
    // make sure they are in sync with EntryTypes.h
    public class DetailFlags
    {
        /// <summary>
        /// Every bit is set, so ANDing FLAG_ALL with any of the single-bit flags below leaves that
        /// flag set. A filter of FLAG_TEXT | FLAG_CHECK is 0x14.
        /// </summary>
        public static uint FLAG_ALL = 0xffffffff;
        public static uint FLAG_BUTTON = 0x00000001;
        public static uint FLAG_IMAGE = 0x00000002;
        public static uint FLAG_TEXT = 0x00000004;
        public static uint FLAG_SELECT = 0x00000008;
        public static uint FLAG_CHECK = 0x00000010;
        public static uint FLAG_RADIO = 0x00000020;
    }

    // flags for functions like AddEntry() or RemoveEntry()
    public class RegFlags
    {
        /// <summary>
        /// Each flag is its own bit, so any combination can go in one uint, such as
        /// Registration.mFlags. IS_OTP | SHOW_FLDNAMES is 0x5.
        /// </summary>
        public static uint IS_OTP = 0x00000001;
        public static uint NO_PWDVALUE = 0x00000002;
        public static uint SHOW_FLDNAMES = 0x00000004;
    }

    /// <summary>
    /// SUCCESS and FAILURE are result values. FLAG_USEDEFBROWSER is a bit that is separate from all
    /// of TestResult's flag bits, so it can go into the same iFlags word.
    /// </summary>
    public class LaunchRegistration
    {
        // OK
        public static uint SUCCESS = 0x00;
        // something went wrong
        public static uint FAILURE = 0x01;
        // flags
        public static uint FLAG_USEDEFBROWSER = 0x00800000;
    }


    /// <summary>
    /// Structure for window details
    /// </summary>
    public class WinDetails
    {
        /// <summary>
        /// Declared as a boxed ValueType rather than a concrete rectangle type, so readers must
        /// cast it to the structure they expect.
        /// </summary>
        public ValueType mRect;	// RECT
        public string  mId;
    }

    public class WebOptionElement
	{
		public string mName;
		public string mText;
		public bool mSelected;
	} ;

	public class RegistrationField
	{
		public string mFieldName; // id or name of field as set in HTML
		public string mFieldText; // entry in field to be filled
		public CheckBoxState mChecked;
		public FieldType mFieldType;
		public CustomFieldType mCustomFieldId; 
		public FillType mFillType;
	}

    public class WebField : RegistrationField
    {
        /// <summary>
        /// Untyped list. Nothing here limits what is stored, so code that reads it must cast each
        /// item.
        /// </summary>
        public ArrayList mOptions;
    }

    public enum RegType
    {
        /// <summary>
        /// REG_WEB is 0, so a Registration whose mType is never assigned counts as a web
        /// registration.
        /// </summary>
        REG_DLG = 0x00000001,
        REG_WEB = 0x00000000,
    }

    public class Registration
    {
        public string mName;
        public string mGuid;
        public string mClass;
        public uint mFlags;
        public AutoSubmitType mAutoSubmit;
        public bool mIsLaunchable;
        public bool mIsVisible;
        public RegType mType;
        /// <summary>
        /// Holds the registration's fields as an untyped ArrayList, so subclasses may store
        /// RegistrationField-derived items such as WebField or DlgField side by side.
        /// </summary>
        public ArrayList mFields;

        // used only to update submit location:
        public string mSubmitElementId;
        /// <summary>
        /// These two coordinates go with mSubmitElementId and are only meant for moving the submit
        /// location, not for describing the form.
        /// </summary>
        public uint mSubmitX;
        public uint mSubmitY;
    }

    public class WebRegistration : Registration
    {
		public string mFormName;
		public string mFrameUrl;
		public string mFrameSetUrl;
		public uint mFrameNumber;
		public string mBrowser;
		/// <summary>
		/// Being an enum whose zero member is USE_FRAMESET, this defaults to USE_FRAMESET unless it
		/// is set.
		/// </summary>
		public FrameUsage mUrl;
    }  

#region Dialog classes for javanative

    public class DlgField : RegistrationField
    {
        /// <summary>
        /// XmlIgnore keeps this field out of XML serialization, so a DlgField read back from XML
        /// has mRect null.
        /// </summary>
        [XmlIgnore] public ValueType mRect;	// RECT - aka bounding rectangle for control
        public uint mDlgCode; // WM_SENDCOMMAND
        public ArrayList mSelectedItems;
    }

    public class DlgRegistration : Registration
    {
        public string mCaption;
        public uint mStyle;
        public uint mExStyle;
        public uint mWidth;
        public uint mHeight;
    }

#endregion Dialog classes for javanative

    public class RegistrationFolder
    {
        public string mName;
        public string mGuid;
        public ArrayList mSubfolders;
        public ArrayList mRegistrations;
    }

	public enum CheckBoxState // must add up to 3 ( != -1 )
	{
		 /// <summary>
		 /// UNCHECKED is 0, so a RegistrationField whose mChecked is never set reads as unchecked.
		 /// </summary>
		 UNCHECKED = 0x00000000, // checkbox is unchecked
		GRAYED = 0x00000001,  // checkbox is grayed
		CHECKED = 0x00000002   // checkbox is checked
	}

    public enum AutoSubmitType
    {
        /// <summary>
        /// NONE is 0, so the default for Registration.mAutoSubmit is no automatic submit.
        /// </summary>
        MOUSE_CLICK		= 0x00000002,
        ENTER_KEYPRESS	= 0x00000001,
        NONE					= 0x00000000
    }

	public enum FillType 
	{
		FILL_TEXT		= 0,
		FILL_VARIABLE	= 1,
		/// <summary>
		/// The numbers are set explicitly, so the listing order here does not matter. FILL_OTP is 2
		/// and FILL_WALLET is 3, whatever the textual order.
		/// </summary>
		FILL_WALLET	= 3,
		FILL_OTP	= 2,
		ASK_TEXT =4,
		ASK_OTP	=5,
		DONT_FILL =6 
	}

	public enum FieldType 
	{
		/// <summary>
		/// UNKNOWN is 0 and so is the default value of RegistrationField.mFieldType.
		/// </summary>
		UNKNOWN=0,
		TEXTFIELD=1,
		PASSWORD=2,
		MULTILINE=3,
		RICHTEXT=4,
		RICHTEXTPASSWORD=5,
		LISTVIEW=6,
		DROPDOWN=7,
		TWOSTATECHECKBOX=8,
		TRISTATECHECKBOX=9,
		RADIOBUTTON=10,
		BUTTON=11,
		CUSTOM=12
	}

	public enum CustomFieldType 
	{
		NO_TYPE=0,
		LOTUS_NOTES_PWD=1
	}

	public enum FrameUsage
	{
		USE_FRAMESET = 0,
		USE_FRAME   = 1,
		UNDEFINED   = 2
	}

    /// <summary>
    /// Registration name validation result codes
    /// </summary>
    public enum ValidationResult
    {
        /// <summary>
        /// SUCCESS is 0. Any non-zero value is one of the failure reasons listed below.
        /// </summary>
        SUCCESS = 0,
        GENERAL_FAILURE = 1,
        EMPTY_NAME = 2,
        WRONG_CHARACTERS = 3,
        WRONG_FORMAT = 4,
        NAME_EXISTS = 5
    }; 

    public interface PridaZa
    {
        void SetPassport(IntPtr npPassport);

        /// <summary>
        ///  Registration Management
        /// </summary>

        RegistrationFolder GetRootFolder();
        RegistrationFolder GetFolder(string pFolderId);
        RegistrationFolder CreateSubfolder(string pFolderId, string pSubfolderName);
        bool AddSubfolder(string pFolderId, RegistrationFolder pFolder);
        bool RenameSubfolder(string pFolderId, uint iIndex, string pFolderName);
        bool DeleteSubfolder(string pFolderId, uint iIndex);
        bool MoveSubfolder(string pFolderId, uint iOldIndex, uint iNewIndex);
        bool UpdateRegistration(string pFolderId, uint iIndex, Registration pReg);
        bool AddRegistration(string pFolderId, Registration pReg);
        bool MoveRegistration(string pFolderId, uint iOldIndex, uint iNewIndex);
        bool DeleteRegistration(string pFolderId, uint iIndex);
        Registration GetRegistration(string pId);
        /// <summary>
        /// The name is passed by ref, so an implementation can replace the caller's string as well
        /// as return a ValidationResult.
        /// </summary>
        ValidationResult GetValidRegistrationName(string pFolderId, string pOldName, ref string pName);
        ValidationResult GetValidSubfolderName(string pFolderId, string pOldName, ref string pName);

        /// <summary>
        ///  AutoFill
        /// </summary>

        uint TestRegistration(ArrayList pWindowHandle, Registration pReg, uint iFlags);
        uint LaunchRegistration(Registration pReg, uint iFlags);
        ArrayList GetWindowForRegistration(string pGuid);	// return windows for current registration based
        ArrayList GetRegisteredWindow(string pGuid);
        ArrayList GetFormDetails( ArrayList pWindowHandle );
        ArrayList GetFieldDetails( ArrayList pWindowHandle, String pContainerId, uint nFlags );

        /// <summary>
        ///  Sync Server Support
        /// </summary>

        void WriteChanges(); // saves for file
        void CancelChanges();
        RegistrationFolder ImportRegistrations(byte[] bytes, string pPassword);
        byte[] ExportRegistrations(RegistrationFolder pFolder, string pPassword, uint version);

        /// <summary>
        ///  Management of opened browser windows
        /// </summary>

        string GetUrl(IntPtr window);
        string GetDocumentTitle(IntPtr window);

        void ModuleEnabledDisabled();

        ArrayList GetOtpUserfieldNames();
        ArrayList GetOtpPassfieldNames();
    }

    public partial class PridaZaImpl : PridaZa
    {
        // pointer to main _Core object
        private CoreHandle mpCore;

        // pointer to _RemoteStorage object
        private RemoteStorageHandle mpRemoteStorage;

        // RegWizard object
        private RegWizardHandle mpRegWizard;

        /// <summary>
        /// The three handle fields above each own a native object and free it on Dispose or
        /// finalization. This flag is plain managed state.
        /// </summary>
        private bool mUseLocalStorage;
    }
}

/// <summary>
/// Owns a pointer to the native core object.
/// </summary>
/// <remarks>
/// The native object is released automatically when the containing class is disposed.
/// </remarks>
public partial class CoreHandle : ICloneable, IDisposable
{
    /// <summary>
    /// Non-zero while this handle owns a native object. Release sets it back to IntPtr.Zero.
    /// </summary>
    private IntPtr mnpFace;

    // Constructors
    public virtual object Clone()
    {
        // Builds a separate handle through the constructor that takes a CoreHandle; this method
        // does no copying of its own.
        return new CoreHandle(this);
    }

    ~CoreHandle()
    {
        // A finalizer passes false so that Dispose(bool) goes down the finalize path. Both paths
        // end in Release.
        this.Dispose(false);
    }

    private void OnDispose()
    {
        Release();
    }

    private void OnFinalize()
    {
        Release();
    }

    // Operators
    public string op_Implicit()
    {
        string p;
        // Turns "owns a native object" into non-null versus null: a live pointer returns
        // _safe_true, and an empty or released one returns null.
        if (mnpFace != IntPtr.Zero)
        {
            p = msclr._detail_class._safe_true;
        }
        else
        {
            p = msclr._detail_class._safe_false;
        }
        return p;
    }

    public unsafe ValmeTo.Core* op_MemberSelection()
    {
        // There is no check here: an empty handle gives a null pointer, so test op_Implicit for
        // non-null before using the result.
        return (ValmeTo.Core*)mnpFace.ToPointer();
    }

    // Operations
    private unsafe void Release()
    {
        if (mnpFace != IntPtr.Zero)
        {
            void* pFace = mnpFace.ToPointer();
            // The field is cleared before FreeFace is called. A second Release, such as Dispose
            // followed by a finalizer, or two Dispose calls, then finds IntPtr.Zero and does
            // nothing, so the object is freed at most once.
            mnpFace = IntPtr.Zero;
            NativeModule.FreeFace((BaseFace*)pFace);
        }
    }

    /// <summary>
    /// Both branches reach Release, so the flag only chooses between the OnDispose and OnFinalize
    /// hooks.
    /// </summary>
    protected virtual void Dispose(bool bDisposeOfManaged)
    {
        if (bDisposeOfManaged)
        {
            // harmless to call if GC has released unmanaged resources
            this.OnDispose();
        }
        else
        {
            this.OnFinalize();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Once the native object is freed, the finalizer is stopped from running later for this
        // instance.
        GC.SuppressFinalize(this);
    }
}

public partial class RemoteStorageHandle : ICloneable, IDisposable
{
    private IntPtr mnpFace;

    // Constructors
    public virtual object Clone()
    {
        // Like CoreHandle.Clone: a new handle built by the constructor that takes a
        // RemoteStorageHandle.
        return new RemoteStorageHandle(this);
    }

    ~RemoteStorageHandle()
    {
        this.Dispose(false);
    }

    private void OnDispose()
    {
        Release();
    }

    private void OnFinalize()
    {
        Release();
    }

    // Operators
    public string op_Implicit()
    {
        string p;
        if (mnpFace != IntPtr.Zero)
        {
            // Non-null means a native object is still held. After Release this returns null.
            p = msclr._detail_class._safe_true;
        }
        else
        {
            p = msclr._detail_class._safe_false;
        }
        return p;
    }

    // Operations
    private unsafe void Release()
    {
        if (mnpFace != IntPtr.Zero)
        {
            void* pFace = mnpFace.ToPointer();
            // As in CoreHandle, zeroing first makes repeated Release calls harmless.
            mnpFace = IntPtr.Zero;
            NativeModule.FreeFace((BaseFace*)pFace);
        }
    }

    protected virtual void Dispose(bool bDisposeOfManaged)
    {
        if (bDisposeOfManaged)
        {
            // harmless to call if GC has released unmanaged resources
            this.OnDispose();
        }
        else
        {
            this.OnFinalize();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Stops the finalizer after an explicit Dispose, because Release has already run.
        GC.SuppressFinalize(this);
    }
}

public partial class RegWizardHandle : ICloneable, IDisposable
{
    private IntPtr mnpFace;

    // Constructors
    public virtual object Clone()
    {
        return new RegWizardHandle(this);
    }

    ~RegWizardHandle()
    {
        this.Dispose(false);
    }

    private void OnDispose()
    {
        Release();
    }

    private void OnFinalize()
    {
        Release();
    }

    // Operators
    public string op_Implicit()
    {
        string p;
        if (mnpFace != IntPtr.Zero)
        {
            p = msclr._detail_class._safe_true;
        }
        else
        {
            p = msclr._detail_class._safe_false;
        }
        return p;
    }

    public unsafe ValmeTo.RegWizard* op_MemberSelection()
    {
        // Casts the stored pointer with no null check. On an empty or released handle the result
        // is a null pointer.
        return (ValmeTo.RegWizard*)mnpFace.ToPointer();
    }

    // Operations
    private unsafe void Release()
    {
        if (mnpFace != IntPtr.Zero)
        {
            void* pFace = mnpFace.ToPointer();
            // Clearing before freeing means this handle cannot free the same native object twice.
            mnpFace = IntPtr.Zero;
            NativeModule.FreeFace((BaseFace*)pFace);
        }
    }

    protected virtual void Dispose(bool bDisposeOfManaged)
    {
        if (bDisposeOfManaged)
        {
            // harmless to call if GC has released unmanaged resources
            this.OnDispose();
        }
        else
        {
            this.OnFinalize();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        // SuppressFinalize follows Dispose(true) so cleanup is not run a second time by the
        // garbage collector.
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// The size is fixed at 4 bytes so this struct matches the native layout it wraps. Its contents are
/// reached only through the pointer casts in its methods.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct FaceRefPtr
{
    public static unsafe void CopyFace(FaceRefPtr* self, FaceRefPtr* other)
    {
        // The copy is done entirely by NativeModule.AssignFaceRef. No bytes are copied in managed
        // code.
        NativeModule.AssignFaceRef(self, other);
    }

    public static unsafe void ReleaseFaceRef(FaceRefPtr* self)
    {
        // Reads the first pointer-sized slot as a BaseFace pointer and frees it only when it is
        // non-null, so an empty reference is skipped. The slot itself is not cleared here.
        BaseFace* face = *(BaseFace**)self;
        if (face != null)
        {
            NativeModule.FreeFace(face);
        }
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SlotRefPtr
{
    public static unsafe void CopySlot(SlotRefPtr* self, SlotRefPtr* other)
    {
        NativeModule.AssignSlotRef(self, other);
    }

    public static unsafe void ReleaseSlot(SlotRefPtr* self)
    {
        // Same pattern as FaceRefPtr: the stored pointer is freed only when it is non-null.
        BaseFace* face = *(BaseFace**)self;
        if (face != null)
        {
            NativeModule.FreeFace(face);
        }
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct VectorHandle
{
    public static unsafe void CopyVector(VectorHandle* self, VectorHandle* other)
    {
        NativeModule.AssignVector(self, other);
    }

    public static unsafe void DestroyVector(VectorHandle* self)
    {
        // Cleanup is handed to NativeModule.DestroyVectorStorage, with no null test in managed
        // code, unlike the ref-pointer structs.
        NativeModule.DestroyVectorStorage(self);
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HandleRef
{
    public static unsafe void CopyHandle(HandleRef* self, HandleRef* other)
    {
        NativeModule.AssignHandleRef(self, other);
    }

    public static unsafe void ReleaseHandle(HandleRef* self)
    {
        // Frees the referenced object through FreeFace only when the stored pointer is non-null,
        // and leaves the slot's value unchanged.
        BaseFace* face = *(BaseFace**)self;
        if (face != null)
        {
            NativeModule.FreeFace(face);
        }
    }
}

namespace std
{
    /// <summary>
    /// The size is fixed at 16 bytes. Copy and release go through NativeModule's Buffer16 routines,
    /// not through FreeFace.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct NativeBuffer16
    {
        public static unsafe void CopyBlock(NativeBuffer16* self, NativeBuffer16* other)
        {
            NativeModule.AssignBuffer16(self, other);
        }

        public static unsafe void ReleaseBlock(NativeBuffer16* self)
        {
            NativeModule.FreeBuffer16(self);
        }
    }
}

/// <summary>
/// Occupies 60 bytes of native layout. Copying and destruction are both handed to NativeModule with
/// the raw pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
internal struct tControl
{
    public static unsafe void CopyControl(tControl* self, tControl* other)
    {
        NativeModule.AssignControl(self, other);
    }

    public static unsafe void ReleaseControl(tControl* self)
    {
        // This calls DestroyControlStorage directly, with no null test in managed code.
        NativeModule.DestroyControlStorage(self);
    }
}
