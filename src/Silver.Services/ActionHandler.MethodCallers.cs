/*
 * Runs one kind of flow step each: sending mail, pushing a file download, waiting, showing a
 * toast, reloading the page, calling another method, refreshing, looping, branching and checking
 * where-constraints. Several runners share a pattern. They log the step, do the work inside a try
 * that rethrows OutgoingAuthorizationProblemException and records any other exception on the
 * action's SuccessStatus and ErrorMessage, publish the action's declared local variables, pause at
 * a post breakpoint when asked, and then hand control to RunAction for the next action.
 * BreakpointResult carries the debugger's last choice from step to step. CancellationTokenSource
 * is the handler's cancellation, which child handlers are linked to.
 */
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.EditModel;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using Silver.Security;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Silver.Services
{
    public partial class ActionHandler
    {
        /// <summary>
        /// Resolves sender, subject, recipients, body and attachments from the action's parameters,
        /// then sends through IEmailService. A failure before or during sending is stored on the
        /// action rather than thrown, so the output variables and the next action still run
        /// afterwards.
        /// </summary>
        private async Task RunSendMailAction(SendMailAction sendMailAction)
        {
            await LogDebug(sendMailAction, ActionLogPoint.action);
            // Reset first so that a second run of the same action, for example inside a loop,
            // cannot report the previous run's outcome.
            sendMailAction.SuccessStatus = false;
            sendMailAction.ErrorMessage = null;
            // Outputs published by an earlier run are removed by name (case-sensitive), so
            // re-running the action replaces them instead of appending duplicates.
            var mailOutputNames = sendMailAction.GetLocalVariables()
                .Select(variable => variable.LocalName)
                .ToHashSet(StringComparer.Ordinal);
            sendMailAction.LocalVariables.RemoveAll(variable => mailOutputNames.Contains(variable.LocalName));

            // Declared outside the try so the outputs can show whatever was resolved before a
            // failure. If no recipient resolves, Sender and Subject keep their values and
            // RecipientsList is an empty list. If the sender check fails, RecipientsList is still
            // null.
            string sender = "";
            string subject = "";
            string body = "";
            string recipientsEmails = "";
            List<string> recipients = null;
            string cCRecipientsEmails = "";
            List<string> cCRecipientsList = new List<string>();
            string bCCRecipientsEmails = "";
            List<string> bCCRecipientsList = new List<string>();
            Dictionary<string, byte[]> files = null;

            try 
            {
                IEmailService mailService = ServiceProvider.GetRequiredService<IEmailService>();
                
                // The sender parameter wins when it resolves to non-blank text, and the service
                // default is used otherwise; whitespace-only counts as missing.
                if (sendMailAction.Sender != null)
                {
                    sender = GetParameterValue(sendMailAction.Sender, sendMailAction);
                }
                
                if (string.IsNullOrWhiteSpace(sender))
                {
                    sender = mailService.GetDefaultSenderEmail();
                }

                if (string.IsNullOrWhiteSpace(sender))
                {
                    throw new InvalidOperationException("An email sender is required and no default sender is configured.");
                }

                subject = GetParameterValue(sendMailAction.Subject, sendMailAction);
               
                recipients = new List<string>();
                // A null Recipients collection is treated as empty, so it ends in the "at least
                // one recipient" error below. Blank values are skipped and the rest are trimmed.
                foreach(SilverParameter recipientParameter in sendMailAction.Recipients?.Parameters ?? new ObservableCollection<SilverParameter>())
                {
                    string recipient = GetParameterValue(recipientParameter, sendMailAction);
                    if (!string.IsNullOrWhiteSpace(recipient))
                        recipients.Add(recipient.Trim());
                }
                if (recipients.Count == 0)
                {
                    throw new InvalidOperationException("At least one email recipient is required.");
                }
                // The RecipientsEmails output is joined with semicolons, while the service gets a
                // comma-joined string: ["a@x", "b@y"] gives "a@x;b@y" as output and "a@x,b@y" for
                // sending.
                recipientsEmails = string.Join(";", recipients);

                // ccRecipients stays null when no CC collection is configured. It becomes an empty
                // array when one exists but every value is blank, and the joined output then stays
                // "".
                string[] ccRecipients = null;
                if (sendMailAction.CCRecipients != null)
                {
                    foreach(SilverParameter ccR in sendMailAction.CCRecipients.Parameters)
                    {
                        string ccRecipient = GetParameterValue(ccR, sendMailAction);
                        if (!string.IsNullOrWhiteSpace(ccRecipient))
                            cCRecipientsList.Add(ccRecipient.Trim());
                    }
                    
                    ccRecipients = cCRecipientsList.ToArray();
                    if (cCRecipientsList.Count > 0)
                    {
                        cCRecipientsEmails = string.Join(";", cCRecipientsList);
                    }
                }

                // BCC follows the same rules as CC: null when not configured, otherwise an array
                // of the trimmed non-blank values.
                string[] bccRecipients = null;
                if (sendMailAction.BccRecipients != null)
                {
                    foreach(SilverParameter bccR in sendMailAction.BccRecipients.Parameters)
                    {
                        string bccRecipient = GetParameterValue(bccR, sendMailAction);
                        if (!string.IsNullOrWhiteSpace(bccRecipient))
                            bCCRecipientsList.Add(bccRecipient.Trim());
                    }
                    if (bCCRecipientsList.Count > 0)
                    {
                        bCCRecipientsEmails = string.Join(";", bCCRecipientsList);
                    }

                    bccRecipients = bCCRecipientsList.ToArray();
                }

                body = GetParameterValue(sendMailAction.Body, sendMailAction);

                var attachments = new List<SilverFile>();
                files = new Dictionary<string, byte[]>();
                // Each attachment's source is looked up by ID using FileData and then FileId, and
                // then by name using the same two values; the first match wins. If none is found,
                // the whole send is abandoned.
                foreach(MailAttachmentMeta file in sendMailAction.Attachments ?? new List<MailAttachmentMeta>())
                {
                    var source = GetAvailableSourceByID(sendMailAction, file?.FileData)
                        ?? GetAvailableSourceByID(sendMailAction, file?.FileId)
                        ?? GetAvailableSourceByName<Object>(sendMailAction, file?.FileData)
                        ?? GetAvailableSourceByName<Object>(sendMailAction, file?.FileId);
                    if (source == null)
                    {
                        throw new InvalidOperationException("An email attachment variable is unavailable.");
                    }

                    // A non-blank configured file name overrides the name carried by the source. A
                    // raw byte array carries no name, so without a configured name it fails in
                    // GetUniqueAttachmentFileName.
                    string configuredName = file?.FileName == null ? null : GetParameterValue(file.FileName, sendMailAction);
                    var (dataArray, sourceName, contentType) = ResolveMailAttachment(source.Variable);
                    // Names are made unique against attachments already added, ignoring case. A
                    // clash only in letter case is also renamed, so files.Add below never meets a
                    // duplicate key.
                    string fileName = GetUniqueAttachmentFileName(
                        string.IsNullOrWhiteSpace(configuredName) ? sourceName : configuredName,
                        files.Keys);
                    attachments.Add(new SilverFile(dataArray, fileName, contentType));
                    files.Add(fileName, dataArray);
                }
            
                EmailSentResult emailSentResult = new EmailSentResult(userService.GetLoggedInUser(null),"","",true); 


                await mailService.SendMailAsync(
                    sender,
                    string.Join(',',recipients), 
                    subject, 
                    body, 
                    emailSentResult,
                    sendMailAction.HtmlBody,
                    bccRecipients,
                    ccRecipients,
                    attachments);
                // Reached only after SendMailAsync completes without throwing.
                sendMailAction.SuccessStatus = true;
            }
            catch (OutgoingAuthorizationProblemException)
            {
                // Authorization problems leave the action chain entirely; no outputs are published
                // and the next action does not run.
                throw;
            }
            catch (Exception e)
            {
                sendMailAction.SuccessStatus = false;
                sendMailAction.ErrorMessage = e.Message;
            }
            // Each declared local gets a fresh variable. Names not listed below are still added,
            // with a null value.
            foreach (ActionVariableMeta localVariablesMeta in sendMailAction.GetLocalVariables())
            {
                ActionVariable actionVariable = new ActionVariable(sendMailAction, localVariablesMeta, "Local");
                actionVariable.Variable = localVariablesMeta.LocalName switch
                {
                    "ActionName" => sendMailAction.Name,
                    "ActionDescription" => sendMailAction.Description,
                    "Sender" => sender,
                    "Subject" => subject,
                    "Body" => body,
                    "RecipientsEmails" => recipientsEmails,
                    "RecipientsList" => recipients,
                    "CCRecipientsEmails" => cCRecipientsEmails,
                    "CCRecipientsList" => cCRecipientsList,
                    "BCCRecipientsEmails" => bCCRecipientsEmails,
                    "BCCRecipientsList" => bCCRecipientsList,
                    "Attachments" => files,
                    "Success" => sendMailAction.SuccessStatus,
                    "Error" => sendMailAction.ErrorMessage,
                    _ => null
                };
                sendMailAction.LocalVariables.Add(actionVariable);
            }
            // Pauses if this action has its own post breakpoint, or if the debugger's last choice
            // was Break, which makes every following step pause.
            if (sendMailAction.PostActionBreakpoint || this.BreakpointResult == BreakpointResult.Break)
            {
                this.BreakpointResult = await HitBreakPoint(sendMailAction, BreakpointPosition.Post);
            }
            // Incoming mappings run only after the outputs exist, and then control moves to the
            // next action.
            await MapIncomingVariables(sendMailAction);
            await RunAction(sendMailAction.Action);
        }

        /// <summary>
        /// Accepts three attachment shapes. A byte array has no name and the generic binary type. A
        /// KeyValuePair uses its key as the name. A SilverFile supplies its own name and content
        /// type. Null, any other type, or a pair or file with no content throws.
        /// </summary>
        private static (byte[] Data, string FileName, string ContentType) ResolveMailAttachment(object value) =>
            value switch
            {
                byte[] bytes => (bytes, null, "application/octet-stream"),
                KeyValuePair<string, byte[]> file when file.Value != null =>
                    (file.Value, file.Key, "application/octet-stream"),
                SilverFile file when file.Content != null =>
                    (file.Content, file.FileName, file.ContentType),
                _ => throw new InvalidOperationException("An email attachment must be Data, OledbImage, or File data.")
            };

        /// <summary>
        /// Returns the name unchanged when it is free; otherwise it adds " (n)" before the
        /// extension, starting at 1, comparing without regard to case. With "report.pdf" and
        /// "Report (1).pdf" already taken, "report.pdf" becomes "report (2).pdf". The loop ends
        /// because the set of taken names is finite.
        /// </summary>
        private static string GetUniqueAttachmentFileName(string fileName, IEnumerable<string> existingNames)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidOperationException("An email attachment filename is required for raw data.");
            }

            // A null list of existing names is treated as empty.
            var names = new HashSet<string>(existingNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(fileName))
            {
                return fileName;
            }

            string nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string extension = System.IO.Path.GetExtension(fileName);
            int duplicateIndex = 1;
            while (true)
            {
                string candidate = $"{nameWithoutExtension} ({duplicateIndex}){extension}";
                if (!names.Contains(candidate)) return candidate;
                duplicateIndex++;
            }
        }

        /// <summary>
        /// Builds the file's bytes, passes them to the OnDownloadFile callback together with a
        /// completion source, and waits until the receiver sets it before continuing.
        /// </summary>
        private async Task RunDownloadAction(DownloadAction downloadAction)
        {
            await LogDebug(downloadAction, ActionLogPoint.action);
            try
            {
                string title = GetParameterValue(downloadAction.FileName, downloadAction);
                byte[] fileBytes = null;
                // For an ID reference, only a byte array or a KeyValuePair<string, byte[]> yields
                // bytes. A missing variable or any other type leaves fileBytes null, and it is
                // passed on as null.
                if (downloadAction.FileData.ParameterType==SilverParameterType.IdReference)
                {
                    ActionVariable data = GetAvailableSourceByID(downloadAction, downloadAction.FileData.Value);
                    switch(data?.Variable)
                    {
                        case byte[] bytes:
                            fileBytes=bytes;
                            break;
                        case KeyValuePair<string, byte[]> file:
                            fileBytes=file.Value;
                            break;
                    }
                }
                else
                {
                    // Any other parameter type is resolved to text and encoded as UTF-8, so the
                    // text itself becomes the file content: "hi" becomes 2 bytes.
                    string stringValue = GetParameterValue(downloadAction.FileData, downloadAction);
                    fileBytes = Encoding.UTF8.GetBytes(stringValue);
                }
                TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
                OnDownloadFile(title, fileBytes, taskCompletionSource,CancellationTokenSource);
                // The boolean the receiver sets is not used; the await only holds the flow until
                // the download has been handled.
                bool result = await taskCompletionSource.Task;

                // Unlike the mail runner, the post breakpoint here sits inside the try, so an
                // exception from it is recorded on the action as a failure.
                if (downloadAction.PostActionBreakpoint || this.BreakpointResult == BreakpointResult.Break)
                {
                    this.BreakpointResult = await HitBreakPoint(downloadAction, BreakpointPosition.Post);
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                downloadAction.SuccessStatus = false;
                downloadAction.ErrorMessage = e.Message;
            }
            // Only Error and Success are published; other declared locals are skipped by continue,
            // not added with null.
            foreach (ActionVariableMeta localVariablesMeta in downloadAction.GetLocalVariables())
            {
                ActionVariable actionVariable = new ActionVariable(downloadAction, localVariablesMeta, "Local");
                switch (localVariablesMeta.LocalName)
                {
                    case "Error":
                        actionVariable.Variable = downloadAction.ErrorMessage;
                        break;
                    case "Success":
                        actionVariable.Variable = downloadAction.SuccessStatus;
                        break;
                    default:
                        continue;
                }
                downloadAction.LocalVariables.Add(actionVariable);
            }
            await MapIncomingVariables(downloadAction);
            await RunAction(downloadAction.Action);
        }
        /// <summary>
        /// Waits in 100 ms slices so cancellation is checked ten times a second: Seconds = 3 gives
        /// 30 slices, about 3 s. A value of zero or less does not wait. There is no try, so
        /// cancellation propagates out of the handler.
        /// </summary>
        private async Task RunDelayAction(DelayAction delayAction)
        {
            await LogDebug(delayAction, ActionLogPoint.action);
            for (int i = 0; i < delayAction.Seconds*10; i++)
            {
                // Throws OperationCanceledException at the start of the next slice, so
                // cancellation takes effect at most about 100 ms late, because Task.Delay itself
                // is given no token.
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                if (CancellationTokenSource.Token.IsCancellationRequested)
                {
                    TaskCompleted = true;
                }
                await Task.Delay(100);
            }
            if (delayAction.PostActionBreakpoint || this.BreakpointResult == BreakpointResult.Break)
            {
                this.BreakpointResult = await HitBreakPoint(delayAction, BreakpointPosition.Post);
            }
            await RunAction(delayAction.Action);
        }

        /// <summary>
        /// Resolves message and title, stores them on each parameter's Result, and hands a
        /// notification to userService; it publishes no local variables.
        /// </summary>
        private async Task RunToastAction(ToastAction toastAction)
        {
            await LogDebug(toastAction, ActionLogPoint.input);
            
            toastAction.Message.Result = GetParameterValue(toastAction.Message, toastAction);
            toastAction.Title.Result = GetParameterValue(toastAction.Title, toastAction);

            userService.SetNotification(new Core.Notification
            {
                Title = toastAction.Title.Result.ToString(),
                Message = toastAction.Message.Result.ToString(),
                TypeOfNotification = toastAction.ToastType
            });
            
            if (toastAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.Break)
            {
                BreakpointResult = await HitBreakPoint(toastAction, BreakpointPosition.Post);
            }
            await RunAction(toastAction.Action);
        }

        /// <summary>
        /// Reloads the current URI from the server (forceLoad true). The breakpoint comes before
        /// navigation so the step can still be inspected. No next action is started here, so the
        /// chain ends with the reload.
        /// </summary>
        private async Task RunReload(ReloadAction reloadAction)
        {
            await LogDebug(reloadAction, ActionLogPoint.input);
            NavigationManager navManager = ServiceProvider.GetRequiredService<NavigationManager>();
            if (reloadAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.Break)
            {
                BreakpointResult = await HitBreakPoint(reloadAction, BreakpointPosition.Post);
            }
            navManager.NavigateTo(navManager.Uri,true);
        }

        /// <summary>
        /// A child handler shares the service provider, debug delay and every UI callback with this
        /// one, so prompts, downloads and breakpoints from the called method reach the same UI.
        /// Debugging is on if requested or if this handler has it. The supplied token source
        /// decides what cancels the child.
        /// </summary>
        private ActionHandler CreateChildMethodHandler(
            CancellationTokenSource cancellationTokenSource,
            bool debugEnabled = false)
            => new(ServiceProvider, debugEnabled || enableDebug, debugDelay, cancellationTokenSource)
            {
                OnRefreshRequest = OnRefreshRequest,
                OnLoading = OnLoading,
                OnConfirmRequest = OnConfirmRequest,
                OnDownloadFile = OnDownloadFile,
                OnBreakpointHit = OnBreakpointHit,
                OnStepIntoInitiated = OnStepIntoInitiated,
                OnStepOut = OnStepOut,
                OnInputRequest = OnInputRequest,
                OnSbeFormSubmit = OnSbeFormSubmit
            };

        /// <summary>
        /// Runs a called method and waits for its return values. The linked source lets cancelling
        /// this flow cancel the child but not the reverse, and it is disposed only after the child
        /// has finished.
        /// </summary>
        private async Task<ReturnAction> RunChildMethodAsync(
            IActionService actionService,
            MethodAction method,
            List<ActionVariable> requiredVariables,
            bool debugEnabled = false)
        {
            using var childCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                CancellationTokenSource.Token);
            var childHandler = CreateChildMethodHandler(childCancellation, debugEnabled);
            return await actionService.RunSubMethodAction(
                solution,
                method,
                requiredVariables,
                childHandler);
        }

        /// <summary>
        /// Starts a called method without waiting. childMethodExecutions supplies the token source
        /// the child handler uses, and any return values are discarded.
        /// </summary>
        private void StartChildMethod(
            IActionService actionService,
            MethodAction method,
            List<ActionVariable> requiredVariables)
        {
            childMethodExecutions.Start(async childCancellation =>
            {
                var childHandler = CreateChildMethodHandler(childCancellation);
                await actionService.RunSubMethodAction(
                    solution,
                    method,
                    requiredVariables,
                    childHandler);
            });
        }

        /// <summary>
        /// Logs a failed detached run at Error level with the exception attached; the logger is
        /// resolved on each call.
        /// </summary>
        private void LogDetachedChildMethodFailure(Exception exception)
        {
            var logger = ServiceProvider.GetRequiredService<ILogger<ActionHandler>>();
            logger.LogError(
                exception,
                "Detached method execution failed.");
        }

        /// <summary>
        /// Calls another method. It finds it, resolves its inputs, and then runs it by stepping
        /// into it under the debugger, by awaiting it, or by detaching it. It then publishes the
        /// caller's status outputs and copies matching return values into its locals. Errors other
        /// than authorization are recorded on the caller, not thrown.
        /// </summary>
        private async Task PreRunMethodCaller(MethodCallerAction methodCaller)
        {
            // Outside the try, so a flow that is already cancelled throws straight out before any
            // logging or lookup.
            CancellationTokenSource.Token.ThrowIfCancellationRequested();
            await LogDebug(methodCaller, ActionLogPoint.input);
            ReturnAction returnResults = null;
            try
            {
                IActionService actionService = ServiceProvider.GetRequiredService<IActionService>();
                // A missing method becomes an exception caught below and recorded as this caller's
                // failure; nothing runs.
                MethodAction method = actionService.GetMethodAction(solution, methodCaller.MethodId, true)
                    ?? throw new InvalidOperationException($"Method '{methodCaller.MethodId}' was not found.");
                // The first delegate supplies values given by the caller. Scalar-like types use
                // the parameter's resolved value only when its Value is set. Structured and file
                // types look up the variable with the input's ID, and anything else is omitted.
                // The second delegate resolves the input's DefaultValue parameter.
                List<ActionVariable> requiredVariables = MethodInputResolver.Resolve(
                    method,
                    methodCaller,
                    input => input.Type switch
                    {
                        ActionVariableTypes.String or ActionVariableTypes.Number
                            or ActionVariableTypes.Boolean
                            or ActionVariableTypes.ItemCollectionItem
                            or ActionVariableTypes.DatabaseItem
                            or ActionVariableTypes.FormDataItem
                        => input.Parameter?.Value == null
                            ? MethodInputResolution.Omitted
                            : MethodInputResolution.Provided(GetParameterValue(input.Parameter, methodCaller)),
                        ActionVariableTypes.DynamicObject
                            or ActionVariableTypes.Object
                            or ActionVariableTypes.List
                            or ActionVariableTypes.DataRow
                            or ActionVariableTypes.Item
                            or ActionVariableTypes.ItemCollection
                            or ActionVariableTypes.DataTable
                            or ActionVariableTypes.FormData
                            or ActionVariableTypes.Data
                            or ActionVariableTypes.OledbImage
                            or ActionVariableTypes.File
                            or ActionVariableTypes.UploadedFile
                            or ActionVariableTypes.UploadedFileBytes
                            or ActionVariableTypes.UploadedFileStream
                            or ActionVariableTypes.Embedding
                        => GetAvailableSourceByID(methodCaller, input.ID) is { } source
                            ? MethodInputResolution.Provided(source.Variable)
                            : MethodInputResolution.Omitted,
                        _ => MethodInputResolution.Omitted
                    },
                    input => MethodInputResolution.Provided(
                        GetParameterValue(input.DefaultValue, methodCaller)),
                    mathService);
                // The pre-setup pause comes before a mode is chosen, so a StepInto chosen here
                // sends the call down the debugging path below.
                if (methodCaller.PreSetupBreakpoint || this.BreakpointResult == BreakpointResult.Break)
                {
                    this.BreakpointResult = await HitBreakPoint(methodCaller, BreakpointPosition.PreSetup);
                }
                // The policy can only force waiting on; it never clears a WaitForCompletion the
                // caller already set.
                if (MethodCallerExecutionPolicy.MustWait(methodCaller, method))
                {
                    methodCaller.WaitForCompletion = true;
                }
                // Step-into uses a debug-enabled child handler. It notifies the UI and waits for
                // it to acknowledge, marks the method with a pre-action breakpoint, runs it, and
                // then waits for the UI to acknowledge the step out. The linked source is disposed
                // when this block ends.
                if (this.BreakpointResult == BreakpointResult.StepInto)
                {
                    // Update subaction with cancellation specific to the subaction
                    using var childCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        CancellationTokenSource.Token);
                    ActionHandler actionHandler = CreateChildMethodHandler(
                        childCancellation,
                        debugEnabled: true);
                    TaskCompletionSource<bool> stepIntoTC = new TaskCompletionSource<bool>();
                    OnStepIntoInitiated(method, actionHandler, stepIntoTC, childCancellation);
                    await stepIntoTC.Task;
                    method.PreActionBreakpoint = true;

                    returnResults = await actionService.RunSubMethodAction(solution, method, requiredVariables, actionHandler);
                    TaskCompletionSource<bool> stepOutTC = new TaskCompletionSource<bool>();
                    OnStepOut(stepOutTC, childCancellation);
                    await stepOutTC.Task;
                }
                else if (methodCaller.WaitForCompletion)
                {
                    returnResults = await RunChildMethodAsync(actionService, method, requiredVariables);
                }
                else
                {
                    // Checked again just before detaching so a flow cancelled during setup does
                    // not start a background run.
                    CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    StartChildMethod(actionService, method, requiredVariables);
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                methodCaller.SuccessStatus = false;
                methodCaller.ErrorMessage = e.Message;
            }
            // Only the name, description, error and success locals are filled here; other declared
            // names are skipped.
            foreach (ActionVariableMeta localVariablesMeta in methodCaller.GetLocalVariables())
            {
                ActionVariable actionVariable = new ActionVariable(methodCaller, localVariablesMeta, "Local");
                switch (localVariablesMeta.LocalName)
                {
                    case "ActionName":
                        actionVariable.Variable = methodCaller.Name;
                        break;
                    case "ActionDescription":
                        actionVariable.Variable = methodCaller.Description;
                        break;
                    case "Error":
                        actionVariable.Variable = methodCaller.ErrorMessage;
                        break;
                    case "Success":
                        actionVariable.Variable = methodCaller.SuccessStatus;
                        break;
                    default:
                        continue;
                }
                methodCaller.LocalVariables.Add(actionVariable);
            }
            // Return values exist only for the step-into and awaited paths. A result is copied
            // only when a declared local has both the same Name and the same Type: "Total" of type
            // Number does not fill a local "Total" of type String. Unmatched results are dropped.
            if (returnResults != null)
            {
                foreach (var result in returnResults.ReturnResults)
                {
                    ActionVariableMeta metadata = methodCaller.GetLocalVariables().FirstOrDefault(
                        variable => variable.Name == result.Name && variable.Type == result.Type);
                    if (metadata != null)
                    {
                        methodCaller.LocalVariables.Add(
                            new(methodCaller, metadata, "Local") { Variable = result.Variable });
                    }
                }
            }
        }

        /// <summary>
        /// The refresh callback is invoked directly and not awaited, before the optional pause and
        /// the next action.
        /// </summary>
        private async Task RunRefreshAction(RefreshAction refreshAction)
        {
            await LogDebug(refreshAction, ActionLogPoint.input);
            OnRefreshRequest();
            if (refreshAction.PostActionBreakpoint || this.BreakpointResult == BreakpointResult.Break)
            {
                this.BreakpointResult = await HitBreakPoint(refreshAction, BreakpointPosition.Post);
            }
            await RunAction(refreshAction.Action);
        }

        /// <summary>
        /// The constraints are re-evaluated before each pass, and SecondAction is the loop body.
        /// Action runs once after the loop ends.
        /// </summary>
        private async Task RunWhileAction(WhileLoopAction whileAction)
        {
            await LogDebug(whileAction, ActionLogPoint.input);
            while (EvaluateIfAction(whileAction, whileAction.OrConstraint))
            {
                // The body's locals are cleared before each pass so outputs from the previous
                // iteration do not pile up.
                whileAction.SecondAction.CleanLocalVariables();
                await RunAction(whileAction.SecondAction);
                if (whileAction.Break)
                {
                    // A break requested by the body is consumed and reset, so the next run of this
                    // same loop starts without it.
                    whileAction.Break = false;
                    break;
                }
            }
            if (whileAction.PostActionBreakpoint || this.BreakpointResult == BreakpointResult.Break)
            {
                this.BreakpointResult = await HitBreakPoint(whileAction, BreakpointPosition.Post);
            }
            await RunAction(whileAction.Action);
        }

        /// <summary>
        /// The condition is evaluated before the pause so the debugger sees the state that decided
        /// the branch. Action is the true branch and SecondAction the false branch, and nothing
        /// runs after either here.
        /// </summary>
        private async Task RunIfAction(IfAction ifAction)
        {
            await LogDebug(ifAction, ActionLogPoint.input);
            bool isTrue = EvaluateIfAction(ifAction, ifAction.OrConstraint);

            if (ifAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.Break)
            {
                BreakpointResult = await HitBreakPoint(ifAction, BreakpointPosition.Post);
            }

            if (isTrue)
            {
                await RunAction(ifAction.Action);
            }
            else
            {
                await RunAction(ifAction.SecondAction);
            }
        }

        /// <summary>
        /// Requires every constraint to hold, stopping at the first false one: with items
        /// evaluating true, false, true, the third is never evaluated and its stored values stay as
        /// they were. An empty list gives true. Each evaluated item keeps its resolved values and
        /// result for inspection.
        /// </summary>
        private bool EvaluateWhereConstraint(IAction action, ConstraintsEditModel constraint)
        {
            try
            {
                // Set to false up front so any swallowed exception below leaves the result false;
                // true is only stored once every item has passed.
                constraint.Result = false;
                foreach (ConstraintEditModel item in constraint.Constraint)
                {
                    item.PropertyValue = GetParameterValue(item.PropertyParameter, action);
                    item.ParamValue = GetParameterValue(item.PropertyValueParameter, action);
                    item.Result = valueEvaluatorService.EvaluateCondition(item);
                    if (!item.Result)
                    {
                        constraint.Result = false;
                        return false;
                    }
                }
                constraint.Result = true;
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception)
            {
            }
            return constraint.Result;
        }

        /// <summary>
        /// Ends a user action that will not run: it records the reason as the failure, publishes
        /// the outputs, turns the loading indicator off and marks the handler's task as complete,
        /// in that order.
        /// </summary>
        private void CompleteUserActionWithoutExecution(UserAction userAction, string reason)
        {
            SetActionFailure(userAction, reason);
            FinalizeActionOutputs(userAction);
            OnLoading?.Invoke(false, string.Empty, CancellationTokenSource);
            TaskCompleted = true;
        }
    }
}
