namespace OutlookAddIn2
{
    //an uploaded file shown in the file list box
    public class FileItem
    {
        public string Title { get; set; }
        public string id;
        public string size;

        //the delete button reads the id from the row's data context
        public override string ToString()
        {
            return id;
        }
    }
}
