/*
 * Decides which floors, rooms and controller links the logged-in user may see, and reads omni-box
 * search definitions from a solution's building XML. The constructor captures the user session,
 * its access controller type and an evaluator context once, so every check on an instance runs for
 * that user and solution. Floors and rooms pass only when they are active, their security
 * expression evaluates to true and their internal/external flags match the user; controllers need
 * only active and security. Entries whose id begins with "root" are treated as root links.
 * Security failures are added to Errors rather than thrown.
 */
using Microsoft.AspNetCore.Components;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Constants;
using Silver.Core;
using Silver.Models;
using System.Xml;

namespace Silver.Services
{
    public class BuildingMenuService : IBuildingMenuService
    {
        /// <summary>
        /// Only EvaluateSecurity adds to this collection, and nothing here clears it, so errors
        /// pile up across calls on the same instance.
        /// </summary>
        public Errors Errors { get; set; } = new Errors();
        private readonly ISolutionService _solutionService;
        private readonly ILanguageService _languageService;
        private SilverSolution? currentSolution;
        private SilverUserSession userSession;

        /// <summary>
        /// Compared case-insensitively with "i" and "e" in AccessControllerMatch; any other value
        /// makes every floor and room fail that check.
        /// </summary>
        private string accessControllerType = "";
        /// <summary>
        /// Built once in the constructor and shared by each ValueEvaluator that EvaluateSecurity
        /// creates.
        /// </summary>
        private ValueEvaluatorContext context;

        private List<SilverMenuItem> menuFloors = new List<SilverMenuItem>();
        private List<SilverMenuItem> menuRooms = new List<SilverMenuItem>();
        private List<SilverMenuItem> MenuOptions = new List<SilverMenuItem>();

        public BuildingMenuService(IUserService userService, ISolutionService solutionService, ILanguageService languageService)
        {
            userSession = userService.GetLoggedInUser();
            _solutionService = solutionService;
            _languageService = languageService;
            // The session must be read first, because the access controller type and the evaluator
            // context both come from it.
            accessControllerType = userSession.GetUserAccessControllerType();
            currentSolution = _solutionService.GetCurrentSolution();
            // The null-forgiving operators assume a current solution with a configuration exists
            // when the service is created.
            context = new ValueEvaluatorContext(SilverApplication.Instance.Configuration.ApplicationDocument, currentSolution!.Configuration!.Name, userSession.GetUserSessionProxy());
        }

        /// <summary>
        /// Plain holder of six strings, all set by the constructor and exposed through read-write
        /// properties.
        /// </summary>
        private class SilverMenuItem
        {
            private string floorID = "";
            private string roomID = "";
            private string controlName = "";
            private string uiName = "";
            private string onClick = "";
            private string navigateURL = "";

            public SilverMenuItem(string floorID, string roomID, string controlName, string uiName, string onClick, string navigateURL)
            {
                this.floorID = floorID;
                this.roomID = roomID;
                this.controlName = controlName;
                this.uiName = uiName;
                this.onClick = onClick;
                this.navigateURL = navigateURL;
            }


            /// <summary>
            /// FloorID property.
            /// </summary>
            public string FloorID
            {
                get
                {
                    return this.floorID;
                }
                set
                {
                    this.floorID = value;
                }
            }

            /// <summary>
            /// RoomID property.
            /// </summary>
            public string RoomID
            {
                get
                {
                    return this.roomID;
                }
                set
                {
                    this.roomID = value;
                }
            }

            /// <summary>
            /// ControlName property.
            /// </summary>
            public string ControlName
            {
                get
                {
                    return this.controlName;
                }
                set
                {
                    this.controlName = value;
                }
            }

            /// <summary>
            /// UiName property.
            /// </summary>
            public string UiName
            {
                get
                {
                    return this.uiName;
                }
                set
                {
                    this.uiName = value;
                }
            }

            /// <summary>
            /// OnClick property.
            /// </summary>
            public string OnClick
            {
                get
                {
                    return this.onClick;
                }
                set
                {
                    this.onClick = value;
                }
            }

            /// <summary>
            /// NavigateURL property.
            /// </summary>
            public string NavigateURL
            {
                get
                {
                    return this.navigateURL;
                }
                set
                {
                    this.navigateURL = value;
                }
            }


        }


        /// <summary>
        /// Get the floors from the current solution
        /// </summary>
        /// <returns></returns>
        public List<Floor> GetFloors()
        {
            // Resolves the solution by the session's CurrentSolution through the application
            // singleton, not through _solutionService.
            return SilverApplication.Instance.GetCurrentSolution(userSession.CurrentSolution).BuildingConfiguration.Floors;
        }


        /// <summary>
        /// Validate the floor based on active, security, and whether we are internal or external
        /// </summary>
        /// <param name="floor"></param>
        /// <returns></returns>
        public bool ValidateFloor(Floor floor)
        {
            // The && operators short-circuit, so an inactive floor skips security evaluation and
            // adds no errors.
            return (floor.Active && EvaluateSecurity(floor.Security) && AccessControllerMatch(floor.InternalAllowed, floor.ExternalAllowed));
        }

        /// <summary>
        /// Validate the room based on active, security, and whether we are internal or external
        /// </summary>
        /// <param name="room"></param>
        /// <returns></returns>
        public bool ValidateRoom(Room room)
        {
            return (room.Active && EvaluateSecurity(room.Security) && AccessControllerMatch(room.InternalAllowed, room.ExternalAllowed));
        }

        /// <summary>
        /// Validate a controller based on it's active state and security
        /// </summary>
        /// <param name="controllerReference"></param>
        /// <returns></returns>
        public bool ValidateController(ControllerReference controllerReference)
        {
            // Unlike floors and rooms, controllers are not filtered by internal/external access.
            return (controllerReference.Active && EvaluateSecurity(controllerReference.Security));
        }

        public bool EvaluateSecurity(SecurityConfiguration security)
        {
            // A null security configuration means no restriction and yields true. Otherwise the
            // result is false unless the evaluator runs cleanly and returns true.
            var successful = false;
            if(security != null)
            {
                ValueEvaluator evaluator = new ValueEvaluator(context);
                // Tries Method first and falls back to MethodBasementCall with the same domain and
                // identifier; if neither is accepted as a basement call, an error is recorded and
                // false is returned.
                if (evaluator.EvaluateBasementCall(security.Method, security.Domain, security.Identifier) || evaluator.EvaluateBasementCall(security.MethodBasementCall, security.Domain, security.Identifier))
                {
                    // When evaluation reports errors they are copied into Errors and the result
                    // stays false; with no errors the value is cast to bool.
                    if (evaluator.Errors.Count == 0)
                        successful = (bool)evaluator.Value!;
                    else
                        Errors.AddRange(evaluator.Errors);
                }
                else
                {
                    Errors.Add(new Error("SilverBuildingMenu.EvaluateSecurity: Basementcall expected"));
                }
            }
            else
            {
                successful = true;
            }

            return successful;
        }

        public bool AccessControllerMatch(bool internalAllowed, bool externalAllowed)
        {
            var successful = false;
            // Either flag can grant access. Example: internalAllowed true, externalAllowed false,
            // type "E" gives false; the same flags with type "I" give true.
            if (internalAllowed && accessControllerType.ToLower() == "i")
                successful = true;

            if (externalAllowed && accessControllerType.ToLower() == "e")
                successful = true;

            return successful;
        }

        public bool IsRootLink(Silver.Configuration.Room room)
        {
            return IsRoot(room.RoomID);
        }

        public bool IsRootLink(Silver.Configuration.Floor room)
        {
            return IsRoot(room.FloorID);
        }

        public bool IsRoot(string id)
        {
            // Prefix match ignoring case: "RootHall" and "ROOT" count as root, "hallroot" does
            // not.
            return id.StartsWith("root", StringComparison.OrdinalIgnoreCase);

        }

        public bool IsBlank(Silver.Configuration.ControllerReference controller)
        {
            // Exact, case-sensitive match on the target.
            return controller.Target == "_blank";

        }
        public Room GetRootRoom(Floor floor)
        {
            // Returns the first room whose id counts as root, or null when the floor has none.
            return floor.Rooms.Where(x => IsRoot(x.RoomID)).FirstOrDefault();
        }

        public List<ControllerReference> GetRootControllers(Room room)
        {
            // Flattens the controllers of every non-empty group in the room and keeps those that
            // pass ValidateController, which may add errors.
            return room.ControllerList.Where(x=>x.Controllers.Count > 0).SelectMany(x => x.Controllers).Where(x => ValidateController(x)).ToList();
        }

        public List<ControllerReference> GetRootControllers(Floor floor)
        {
            // Stays empty when the floor has no root room.
            List <ControllerReference> result = new List<ControllerReference>();
            var room = GetRootRoom(floor);
            if (room != null)
            {
                result = GetRootControllers(room);                
            }
            return result ;
        }

        
        /// <summary>
        /// Get the omni box searches from the current solution
        /// </summary>
        /// <returns></returns>
        public List<OmniBoxSearch> GetOmniBoxSearches(string? solutionName = null)
        {
            // A null name selects the current solution; any other name looks that solution up.
            SilverSolution? solution = solutionName == null ? _solutionService.GetCurrentSolution() : _solutionService.GetSolution(solutionName);
            List<OmniBoxSearch> searches = new List<OmniBoxSearch>();
            if (solution != null)
            {
                XmlDocument doc = solution.BuildingFile;
                // The XPath is relative to the document element; each matching Search node becomes
                // one OmniBoxSearch, in document order. A null solution gives an empty list.
                XmlNodeList nodes = doc.DocumentElement.SelectNodes("Reception/OmniBox/Search");
                foreach (XmlNode searchNode in nodes)
                {
                    searches.Add(new OmniBoxSearch(searchNode));
                }
            }
            return searches;
        }
    }
}
