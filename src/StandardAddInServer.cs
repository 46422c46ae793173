using System.Runtime.InteropServices;
using Inventor;

namespace InventorToCADLib
{
    /// <summary>
    /// The class that Inventor loads: adds the publish button to the part, assembly and drawing
    /// ribbons and runs the converter when it is pressed.
    /// </summary>
    [Guid("5b1c2e8a-7d3f-4a61-9c0e-2f4d8b6a1e37")]
    public class StandardAddInServer : ApplicationAddInServer
    {
        private const string ClientId = "{5b1c2e8a-7d3f-4a61-9c0e-2f4d8b6a1e37}";

        private Inventor.Application m_inventorApplication;
        private ButtonDefinition m_PublishButton;

        public void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime)
        {
            m_inventorApplication = AddInSiteObject.Application;

            m_PublishButton = m_inventorApplication.CommandManager.ControlDefinitions.AddButtonDefinition("Публикация в CADLib", "InventorToCADLib:Publish", CommandTypesEnum.kNonShapeEditCmdType, ClientId, "Публикация документа в базу данных CADLib", "Публикация в CADLib");
            m_PublishButton.OnExecute += PublishButton_OnExecute;

            foreach (string ribbon in new string[] { "Part", "Assembly", "Drawing" })
                m_inventorApplication.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_TabTools"].RibbonPanels.Add("CADLib", "InventorToCADLib:Panel", ClientId).CommandControls.AddButton(m_PublishButton, true);
        }

        private void PublishButton_OnExecute(NameValueMap Context)
        {
            CadLibConverter converter = new CadLibConverter();
            converter.InventorApplication = m_inventorApplication;
            converter.Execute();
        }
    }
}
