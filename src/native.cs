using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ZensaRo;
using static ZensaRo.DetailFlags;

// Head of every native face: the GCHandle of the managed object that does the face's work.
internal struct BaseFace
{
	/// <summary>
	/// A GCHandle stored as an IntPtr. Setting Target swaps the object it keeps alive without
	/// allocating a new handle.
	/// </summary>
	public IntPtr mObject;

	public object Target
	{
		get => GCHandle.FromIntPtr(mObject).Target;
		set { var h = GCHandle.FromIntPtr(mObject); h.Target = value; }
	}
}

internal static unsafe class NativeModule
{
	// a zeroed face in unmanaged memory whose head holds pObject
	public static T* CreateFace<T>(object pObject) where T : unmanaged
	{
		// The face is zeroed before its head is written, so every other field starts at its
		// default. Each face must later go to FreeFace exactly once.
		var p = (T*)Marshal.AllocHGlobal(sizeof(T));
		*p = default;
		((BaseFace*)p)->mObject = GCHandle.ToIntPtr(GCHandle.Alloc(pObject));
		return p;
	}

	public static void FreeFace(BaseFace* pFace)
	{
		// The handle is read out of the face, so it has to be freed before the memory that holds
		// it.
		GCHandle.FromIntPtr(pFace->mObject).Free();
		Marshal.FreeHGlobal((IntPtr)pFace);
	}

	/// <summary>
	/// These copy bits only, so both sides then refer to the same face or storage. The Destroy and
	/// Free ones zero the storage without releasing anything.
	/// </summary>
	public static void AssignFaceRef(FaceRefPtr* self, FaceRefPtr* other) => *self = *other;
	public static void AssignSlotRef(SlotRefPtr* self, SlotRefPtr* other) => *self = *other;
	public static void AssignVector(VectorHandle* self, VectorHandle* other) => *self = *other;
	public static void AssignHandleRef(HandleRef* self, HandleRef* other) => *self = *other;
	public static void AssignBuffer16(std.NativeBuffer16* self, std.NativeBuffer16* other) => *self = *other;
	public static void AssignControl(tControl* self, tControl* other) => *self = *other;
	public static void DestroyVectorStorage(VectorHandle* self) => *self = default;
	public static void FreeBuffer16(std.NativeBuffer16* self) => *self = default;
	public static void DestroyControlStorage(tControl* self) => *self = default;
}

namespace ValmeTo
{
	// The core: holds the registrations (its object is the root folder) and fills windows.
	public struct Core
	{
		internal BaseFace mFace;

		public bool mDisabled; // turned off by the user: fills and launches nothing

		public RegistrationFolder Root { get => (RegistrationFolder)mFace.Target; set => mFace.Target = value; }

		// the form of a web registration, or the dialog itself
		public static string ContainerOf(Registration pReg) => (pReg as DlgRegistration)?.mCaption ?? ((WebRegistration)pReg).mFormName;

		public uint Fill(Desktop.Window pWindow, Registration pReg, uint iFlags)
		{
			if (pWindow == null)
				return TestResult.WINDOW_NOT_FOUND;
			// The window and container checks run before the disabled check, so a disabled core
			// still reports WINDOW_NOT_FOUND or CONTAINER_NOT_FOUND.
			if (!pWindow.mContainers.TryGetValue(ContainerOf(pReg), out var fields))
				return TestResult.CONTAINER_NOT_FOUND;
			// targets[i] is the first window field named like pReg.mFields[i], or null. One
			// missing name fails the whole fill before anything is written.
			var targets = pReg.mFields.Cast<RegistrationField>().Select(f => fields.Cast<RegistrationField>().FirstOrDefault(t => t.mFieldName == f.mFieldName)).ToList();
			if (mDisabled || targets.Contains(null))
				return TestResult.REPLAY_FAILED;
			if ((iFlags & TestResult.FLAG_DONTFILL) != 0)
				return TestResult.REPLAYED;
			bool clear = (iFlags & TestResult.FLAG_CLEAR) != 0, delayed = false;
			// With FLAG_CLEAR every target is emptied, whatever its fill type. Otherwise wallet,
			// OTP and ask fields stay untouched but mark the fill delayed, types 8 to 10 take the
			// check state, and FILL_VARIABLE expands %NAME% first.
			for (int i = 0; i < targets.Count; i++)
			{
				RegistrationField field = (RegistrationField)pReg.mFields[i], target = targets[i];
				if (clear)
					(target.mFieldText, target.mChecked) = ("", CheckBoxState.UNCHECKED);
				else if (field.mFillType is not (FillType.FILL_TEXT or FillType.FILL_VARIABLE))
					delayed |= field.mFillType != FillType.DONT_FILL; // left for the user
				else if (field.mFieldType is >= FieldType.TWOSTATECHECKBOX and <= FieldType.RADIOBUTTON)
					target.mChecked = field.mChecked;
				else
					target.mFieldText = field.mFillType == FillType.FILL_TEXT ? field.mFieldText : Environment.ExpandEnvironmentVariables(field.mFieldText);
			}
			// Fields around a delayed one are already filled; only the submit is withheld.
			if (delayed)
				return TestResult.REPLAY_DELAYED;
			if (!clear && pReg.mAutoSubmit != AutoSubmitType.NONE)
				pWindow.mSubmitted = pReg.mAutoSubmit == AutoSubmitType.MOUSE_CLICK ? "click " + pReg.mSubmitElementId : "Enter";
			return TestResult.REPLAYED;
		}
	}

	// The registration wizard: reads the open windows (its object), their forms and fields.
	public struct RegWizard
	{
		internal BaseFace mFace;

		// the DetailFlags of each FieldType, in its order
		private static readonly uint[] sTypeFlags = { 0, FLAG_TEXT, FLAG_TEXT, FLAG_TEXT, FLAG_TEXT, FLAG_TEXT,
			FLAG_SELECT, FLAG_SELECT, FLAG_CHECK, FLAG_CHECK, FLAG_RADIO, FLAG_BUTTON, 0 };

		public List<Desktop.Window> Windows => (List<Desktop.Window>)mFace.Target;

		public Desktop.Window Find(IntPtr hWindow) => Windows.FirstOrDefault(w => w.mHandle == hWindow);

		public ArrayList GetForms(Desktop.Window pWindow) =>
			new(pWindow?.mContainers.Keys.Select(id => new WinDetails { mId = id, mRect = pWindow.mRect }).ToArray() ?? new WinDetails[0]);

		// copies of the fields of the types that nFlags asks for
		public ArrayList GetFields(Desktop.Window pWindow, string pContainerId, uint nFlags)
		{
			// The copies are shallow. Editing a returned field's text leaves the window unchanged,
			// but its mOptions list is shared. An unknown window or container gives an empty list.
			var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
			return pWindow?.mContainers.TryGetValue(pContainerId, out var fields) != true ? new() : new(fields.Cast<RegistrationField>()
				.Where(f => nFlags == FLAG_ALL || (nFlags & sTypeFlags[(int)f.mFieldType]) != 0).Select(f => copy.Invoke(f, null)).ToArray());
		}
	}

	// The remote storage: its object is the folder where the passport keeps the registrations.
	public struct RemoteStorage
	{
		internal BaseFace mFace;

		public string Folder { get => (string)mFace.Target; set => mFace.Target = value; }
	}
}

// Each handle takes over its face, or the other handle's.
public unsafe partial class CoreHandle
{
	/// <summary>
	/// The second constructor takes over the other handle's face and zeroes it, so only one handle
	/// ever frees a face.
	/// </summary>
	public CoreHandle(ValmeTo.Core* npFace) => mnpFace = (IntPtr)npFace;
	public CoreHandle(CoreHandle other) => (mnpFace, other.mnpFace) = (other.mnpFace, IntPtr.Zero);
}

public unsafe partial class RemoteStorageHandle
{
	public RemoteStorageHandle(ValmeTo.RemoteStorage* npFace) => mnpFace = (IntPtr)npFace;
	public RemoteStorageHandle(RemoteStorageHandle other) => (mnpFace, other.mnpFace) = (other.mnpFace, IntPtr.Zero);
	public ValmeTo.RemoteStorage* op_MemberSelection() => (ValmeTo.RemoteStorage*)mnpFace.ToPointer();
}

public unsafe partial class RegWizardHandle
{
	public RegWizardHandle(ValmeTo.RegWizard* npFace) => mnpFace = (IntPtr)npFace;
	public RegWizardHandle(RegWizardHandle other) => (mnpFace, other.mnpFace) = (other.mnpFace, IntPtr.Zero);
}
