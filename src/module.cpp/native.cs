using System;
using System.Runtime.InteropServices;
using ZensaRo;

// Head of every native face: the GCHandle of the managed object that does the face's work.
internal struct BaseFace
{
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
        var p = (T*)Marshal.AllocHGlobal(sizeof(T));
        *p = default;
        ((BaseFace*)p)->mObject = GCHandle.ToIntPtr(GCHandle.Alloc(pObject));
        return p;
    }

    public static void FreeFace(BaseFace* pFace)
    {
        GCHandle.FromIntPtr(pFace->mObject).Free();
        Marshal.FreeHGlobal((IntPtr)pFace);
    }

    public static void AssignFaceRef(FaceRefPtr* pSelf, FaceRefPtr* pOther) => *pSelf = *pOther;
    public static void AssignSlotRef(SlotRefPtr* pSelf, SlotRefPtr* pOther) => *pSelf = *pOther;
    public static void AssignVector(VectorHandle* pSelf, VectorHandle* pOther) => *pSelf = *pOther;
    public static void AssignHandleRef(HandleRef* pSelf, HandleRef* pOther) => *pSelf = *pOther;
    public static void AssignBuffer16(std.NativeBuffer16* pSelf, std.NativeBuffer16* pOther) => *pSelf = *pOther;
    public static void AssignControl(tControl* pSelf, tControl* pOther) => *pSelf = *pOther;
    public static void DestroyVectorStorage(VectorHandle* pSelf) => *pSelf = default;
    public static void FreeBuffer16(std.NativeBuffer16* pSelf) => *pSelf = default;
    public static void DestroyControlStorage(tControl* pSelf) => *pSelf = default;
}

namespace ValmeTo
{
    // The core: holds the registrations (its object is the root folder) and fills windows.
    public struct Core
    {
        internal BaseFace mFace;

        public RegistrationFolder Root { get => (RegistrationFolder)mFace.Target; set => mFace.Target = value; }
    }

    // The registration wizard: reads windows, their forms and fields.
    public struct RegWizard
    {
        internal BaseFace mFace;
    }

    // The remote storage: its object is the folder where the passport keeps the registrations.
    public struct RemoteStorage
    {
        internal BaseFace mFace;

        public string Folder { get => (string)mFace.Target; set => mFace.Target = value; }
    }
}

// Each handle takes over the face it is made from, or the other handle's face.
public unsafe partial class CoreHandle
{
    public CoreHandle(ValmeTo.Core* npFace) => mnpFace = (IntPtr)npFace;
    public CoreHandle(CoreHandle pOther) => (mnpFace, pOther.mnpFace) = (pOther.mnpFace, IntPtr.Zero);
}

public unsafe partial class RemoteStorageHandle
{
    public RemoteStorageHandle(ValmeTo.RemoteStorage* npFace) => mnpFace = (IntPtr)npFace;
    public RemoteStorageHandle(RemoteStorageHandle pOther) => (mnpFace, pOther.mnpFace) = (pOther.mnpFace, IntPtr.Zero);
    public ValmeTo.RemoteStorage* op_MemberSelection() => (ValmeTo.RemoteStorage*)mnpFace.ToPointer();
}

public unsafe partial class RegWizardHandle
{
    public RegWizardHandle(ValmeTo.RegWizard* npFace) => mnpFace = (IntPtr)npFace;
    public RegWizardHandle(RegWizardHandle pOther) => (mnpFace, pOther.mnpFace) = (pOther.mnpFace, IntPtr.Zero);
}
