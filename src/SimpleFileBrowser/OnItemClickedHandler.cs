/*
 * Callback signature that receives the clicked ListItem.
 */
namespace SimpleFileBrowser
{
    public delegate void OnItemClickedHandler(ListItem item);
}
