// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): Outlook is the host that
// creates these objects and hands them to the add-in. Only the members the add-in calls are here.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    //the running Outlook
    public interface Application
    {
        Inspector ActiveInspector();
    }

    //the window an item is open in
    public interface Inspector
    {
        dynamic CurrentItem { get; }
    }

    //all open inspectors
    public interface Inspectors
    {
    }

    //an e-mail
    public interface MailItem
    {
        Recipients Recipients { get; }
        string To { get; }
        string CC { get; }
        string BCC { get; }
        string Subject { get; }
        string HTMLBody { get; set; }
    }

    //the recipients of an item, each a Recipient
    public interface Recipients : IEnumerable
    {
    }

    //one recipient
    public interface Recipient
    {
        string Name { get; }
        PropertyAccessor PropertyAccessor { get; }
    }

    //reads MAPI properties by schema name
    public interface PropertyAccessor
    {
        object GetProperty(string SchemaName);
    }
}
