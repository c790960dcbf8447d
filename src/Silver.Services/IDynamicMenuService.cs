/*
 * Contract for listing, caching, reading the raw XML nodes of, and deleting the dynamic menus
 * defined in a solution's building file.
 */
using Silver.Application;
using Silver.Models.SilverMenus;
using System.Xml;

namespace Silver.Services
{
    public interface IDynamicMenuService
    {
        bool Delete(SilverSolution solution, string menuName);
        List<SilverDynamicMenu> GetList(SilverSolution silverSolution, bool forceReload = false);
        XmlNodeList GetNodes(SilverSolution solution);
    }
}
