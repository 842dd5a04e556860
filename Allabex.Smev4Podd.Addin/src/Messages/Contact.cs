namespace Allabex.Smev4Podd.Addin.Messages
{
    /// <summary>
    /// A contact listed by IDataAdapter.GetContacts; nothing reads its fields.
    /// </summary>
    public class Contact
    {
    }
}
