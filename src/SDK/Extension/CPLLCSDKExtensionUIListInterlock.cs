namespace SOLNOTEC.SDK.Extension
{
    using System;
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// A button list that keeps exactly one current item, the first at the start.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private int current;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner parent, string coverType, int id, string item, int number)
            : base(parent, coverType, id, item, number)
        {
        }

        /// <summary>
        /// The current item, or an empty string for an empty list.
        /// </summary>
        public string Current
        {
            get
            {
                return items.Length == 0 ? string.Empty : items[current];
            }
        }

        /// <summary>
        /// Makes the item named <paramref name="mode"/> current; an unknown name changes nothing.
        /// </summary>
        public void setMode(string mode)
        {
            int index = Array.IndexOf(items, mode);

            if (index >= 0)
            {
                current = index;
            }
        }
    }
}
