namespace TorveBex.Models
{
    /// <summary>
    /// A date group label ("Today", "Last Week", ...) shown above its messages in the list.
    /// </summary>
    public class GroupHeaderItem
    {
        public string Label { get; }

        public GroupHeaderItem(string label)
        {
            Label = label;
        }
    }
}
