/*
 * Specialises a button-list device for interlock lists. It overrides the list factory so the base
 * class builds a CPLLCSDKExtensionUIListInterlock, then exposes that list's current value and mode
 * by casting the stored _list back to that type.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("{0} new List Interlock {1} item of {2}", owner.Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock(parent, device.coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Yields an empty string, never null, when _list is null or not an interlock list.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDifeceListInterlock " + owner.Name + " setMode:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
