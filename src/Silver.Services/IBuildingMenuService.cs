using Silver.Configuration;
using Silver.Core;

namespace Silver.Services
{
    /// <summary>
    /// Menu visibility rules for the logged-in user: active state, security evaluation, and
    /// internal or external access.
    /// </summary>
    public interface IBuildingMenuService
    {
        /// <summary>
        /// Error handling
        /// </summary>
        /// <returns></returns>
        Errors Errors { get; set; }
        /// <summary>
        /// Checks if the floor or room is internal or external only
        /// </summary>
        /// <param name="internalAllowed"></param>
        /// <param name="externalAllowed"></param>
        /// <returns></returns>
        bool AccessControllerMatch(bool internalAllowed, bool externalAllowed);
        /// <summary>
        /// Check security of floor or room
        /// </summary>
        /// <param name="security"></param>
        /// <returns></returns>
        bool EvaluateSecurity(SecurityConfiguration security);
        /// <summary>
        /// Gets all floors from the solution + configuration
        /// </summary>
        /// <returns></returns>
        List<Floor> GetFloors();
        /// <summary>
        /// Checks the security and active state of the controller
        /// </summary>
        /// <param name="controllerReference"></param>
        /// <returns></returns>
        bool ValidateController(ControllerReference controllerReference);
        /// <summary>
        /// Checks whether the floor is active, has user access, etc
        /// </summary>
        /// <param name="floor"></param>
        /// <returns></returns>
        bool ValidateFloor(Floor floor);
        /// <summary>
        /// Checks whether the room is active, has user access, etc
        /// </summary>
        /// <param name="room"></param>
        /// <returns></returns>
        bool ValidateRoom(Room room);
        /// <summary>
        /// True when the room ID starts with "root", ignoring case.
        /// </summary>
        bool IsRootLink(Silver.Configuration.Room room);
        /// <summary>
        /// True when the floor ID starts with "root", ignoring case.
        /// </summary>
        bool IsRootLink(Silver.Configuration.Floor room);
        /// <summary>
        /// True when the controller's target is exactly "_blank".
        /// </summary>
        bool IsBlank(Silver.Configuration.ControllerReference controller);
        /// <summary>
        /// Returns the first root room, or null when there is none.
        /// </summary>
        Room GetRootRoom(Floor floor);
        List<ControllerReference> GetRootControllers(Room room);
        /// <summary>
        /// Returns an empty list when the floor has no root room.
        /// </summary>
        List<ControllerReference> GetRootControllers(Floor floor);
        /// <summary>
        /// A null name means the current solution.
        /// </summary>
        List<OmniBoxSearch> GetOmniBoxSearches(string? solutionName = null);
    }
}
