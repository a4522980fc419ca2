namespace SOLNOTEC.SDK.Extension
{
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// A list of buttons the host shows: items "item 1" to "item number".
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly string[] items;

        /// <summary>
        /// Initializes a new instance of the <see cref="CPLLCSDKExtensionUIButtonList"/> class.
        /// </summary>
        /// <param name="parent">The owner the list belongs to.</param>
        /// <param name="coverType">The cover (icon) type of its items.</param>
        /// <param name="id">The list's ID with the host.</param>
        /// <param name="item">The name its items are numbered after.</param>
        /// <param name="number">The number of items.</param>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner parent, string coverType, int id, string item, int number)
        {
            items = new string[number];

            for (int i = 0; i < number; i++)
            {
                items[i] = item + " " + (i + 1);
            }
        }
    }
}
