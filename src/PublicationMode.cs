namespace InventorToCADLib
{
    /// <summary>
    /// What becomes one element: the whole model, each first-level subassembly, each part, or each
    /// selected component. The order is the order of the dialog's list.
    /// </summary>
    public enum PublicationMode
    {
        ModelAsObject,
        AssemblyAsObject,
        PartAsObject,
        SelectedElements
    }
}
