namespace SOLNOTEC.SDK.Device
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    /// <summary>
    /// A device shown as a list of buttons; the list is built through <see cref="newList"/>.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner owner;

        protected readonly SOLNOTECListButtonsDevice device;

        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        /// <summary>
        /// The owner, as the parent of the list.
        /// </summary>
        protected ICPLLCOwner parent
        {
            get
            {
                return owner;
            }
        }

        /// <summary>
        /// Builds a list of <paramref name="number"/> items named after <paramref name="item"/>.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(parent, device.coverType, 100, item, number);
        }
    }
}
