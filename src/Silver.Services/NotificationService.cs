/*
 * Reads, creates and updates the current user's notification records through the generic
 * controller service under the "Notification" controller name. Each record is converted between
 * entity Data and NotificationModel. Queries filter by PersonId equal to userService.UserId. After
 * searches, creates and updates, Errors is replaced by the controller's errors only when that list
 * is non-empty, so a later successful call leaves earlier errors in place. Creating a notification
 * raises OnNotify; the string-based overload also reports through the shared state.
 */
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Models;
using Silver.Models.Addons;
using Silver.Security;
using Silver.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Silver.Services
{
    public class NotificationService : INotificationService
    {
        private readonly IUserService userService;
        private readonly IControllerService controllerService;
        private readonly ISilverSharedState sharedState;

        /// <summary>
        /// Raised by CreateNotification with the isWarning flag as the sender argument, so handlers
        /// read the warning flag from sender.
        /// </summary>
        public EventHandler<NotificationModel> OnNotify { get; set; }
        public Errors Errors { get; set; } = new Errors();
        private string _controllerName = "Notification";

        public NotificationService(IUserService userService, IControllerService controllerService, ISilverSharedState sharedState)
        {
            this.userService = userService;
            this.controllerService = controllerService;
            this.sharedState = sharedState;
        }

        /// <summary>
        /// Every notification of the current user with the same Link gets SeenAt set to local time,
        /// including ones already seen, since there is no SeenAt filter.
        /// </summary>
        public async Task MarkAsSeenByLink(NotificationModel notification)
        {
            List<SearchFieldModel> searchFields = new();
            searchFields.Add(new SearchFieldModel { Operator = "EQ", PropertyName = "PersonId", Value = userService.UserId });
            searchFields.Add(new SearchFieldModel { Operator = "EQ", PropertyName = "Link", Value = notification.Link });

            SilverBusinessEntityList sbel = await controllerService.GetSbelAsync(_controllerName, searchFields, new SortFieldsModel());

            if (controllerService.Errors.Count > 0)
            {
                Errors = controllerService.Errors;
            }

            // All matches are converted first, then each is saved through UpdateAsync, which
            // reloads the entity by id.
            List<NotificationModel> modelsList = new();

            foreach (SilverBusinessEntity sbe in sbel)
            {
                NotificationModel notificationModel = new NotificationModel(sbe.Data);
                modelsList.Add(notificationModel);
            }

            foreach (NotificationModel model in modelsList)
            {
                model.SeenAt = DateTime.Now;
                await UpdateAsync(model);
            }
        }

        /// <summary>
        /// Loads the stored entity by NotificationId, writes the model onto its Data through
        /// GetEntity and saves immediately. The returned model is rebuilt from that loaded Data.
        /// </summary>
        public async Task<NotificationModel> UpdateAsync(NotificationModel notification)
        {
            SilverBusinessEntity sbe = await controllerService.GetSbeAsync(_controllerName, notification.NotificationId);
            await controllerService.UpdateSbeAsync(notification.GetEntity(sbe.Data), saveChanges: true);

            if (controllerService.Errors.Count > 0)
            {
                Errors = controllerService.Errors;
            }

            return new NotificationModel(sbe.Data);
        }

        /// <summary>
        /// Returns all of the user's notifications in the default order of an empty
        /// SortFieldsModel. It does not touch Errors, and gives an empty list when none exist.
        /// </summary>
        public async Task<List<NotificationModel>> GetUsersNotifications()
        {
            List<SearchFieldModel> searchFields = new();
            searchFields.Add(new SearchFieldModel { Operator = "EQ", PropertyName = "PersonId", Value = userService.UserId });

            SilverBusinessEntityList sbel = await controllerService.GetSbelAsync(_controllerName, searchFields, new SortFieldsModel());

            List<NotificationModel> modelsList = new();

            foreach (SilverBusinessEntity sbe in sbel)
            {
                NotificationModel notificationModel = new NotificationModel(sbe.Data);
                modelsList.Add(notificationModel);
            }

            return modelsList;
        }

        public async Task<List<NotificationModel>> GetUsersUnseenNotifications()
        {
            List<SearchFieldModel> searchFields = new();
            // IsNull on SeenAt selects notifications never marked as seen, so no Value is needed.
            searchFields.Add(new SearchFieldModel { Operator = "IsNull", PropertyName = "SeenAt" });
            searchFields.Add(new SearchFieldModel { Operator = "EQ", PropertyName = "PersonId", Value = userService.UserId });

            SilverBusinessEntityList sbel = await controllerService.GetSbelAsync(_controllerName, searchFields, new SortFieldsModel());

            List<NotificationModel> modelsList = new();

            foreach (SilverBusinessEntity sbe in sbel)
            {
                NotificationModel notificationModel = new NotificationModel(sbe.Data);
                modelsList.Add(notificationModel);
            }

            return modelsList;
        }

        /// <summary>
        /// Starts from a new entity from GetNewSbe, fills it from the model and inserts with an
        /// immediate save. OnNotify is raised after the insert whether or not errors were recorded.
        /// </summary>
        public async Task<NotificationModel> CreateNotification(NotificationModel notification, bool isWarning = false)
        {
            SilverBusinessEntity newSbe = await controllerService.GetNewSbe(_controllerName);
            await controllerService.InsertSbeAsync(notification.GetEntity(newSbe.Data), saveChanges: true);

            if (controllerService.Errors.Count > 0)
            {
                Errors = controllerService.Errors;
            }

            OnNotify?.Invoke(isWarning, notification);

            return new NotificationModel(newSbe.Data);
        }

        /// <summary>
        /// Message and Details are trimmed, then cut to 119 and 149 characters; a 200-character
        /// message keeps its first 119 characters.
        /// </summary>
        public async Task<NotificationModel> CreateNotification(string personId, string message, string details, string link, bool isWarning = false)
        {
            NotificationModel newNotification = new NotificationModel
            {
                PersonId = personId,
                Message = message.Trim().Length > 119 ? message.Trim().Substring(0, 119) : message.Trim(),
                Link = link,
                Details = details.Trim().Length > 149 ? details.Trim().Substring(0, 149) : details.Trim(),
            };

            NotificationModel createdNotification = await CreateNotification(newNotification, isWarning);

            // Runs after the per-instance OnNotify event, so shared-state listeners also learn of
            // notifications created through this overload.
            sharedState.OnNotify(this, createdNotification);

            return createdNotification;
        }

    }

}
