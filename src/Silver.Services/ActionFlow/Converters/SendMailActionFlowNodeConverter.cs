using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;
using System;

namespace Silver.Services.ActionFlow.Converters;

/// <summary>
/// Converter for <see cref="SendMailAction"/>.
/// </summary>
public sealed class SendMailActionFlowNodeConverter : ActionFlowNodeConverter<SendMailAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.SendMail;

    protected override SendMailAction CompileAction(ActionCompactNodeSpecification specification
        , ActionFlowCompilationContext context)
    {
        // A node without a sendMail block is rejected here instead of producing an action with
        // null parameters.
        var configuration = specification.SendMail
            ?? throw new ActionFlowCompilationException("sendMail configuration is required.");

        // The recipient collections and the attachment list start empty so the calls below can
        // append into them. HtmlBody and CancelOnError are copied as plain values and are not
        // compiled.
        var result = new SendMailAction
        {
            Sender = context.CompileParameter(configuration.Sender),
            Subject = context.CompileParameter(configuration.Subject),
            Body = context.CompileParameter(configuration.Body),
            Recipients = new SilverParameters(),
            CCRecipients = new SilverParameters(),
            BccRecipients = new SilverParameters(),
            Attachments = [],
            HtmlBody = configuration.HtmlBody,
            CancelOnError = configuration.CancelOnError
        };

        // Each compact recipient list is compiled through the context and appended to its
        // collection. The compact Cc and Bcc names map to CCRecipients and BccRecipients.
        EntityCompactConversion.AddParameters(result.Recipients, configuration.Recipients, context);
        EntityCompactConversion.AddParameters(result.CCRecipients, configuration.Cc, context);
        EntityCompactConversion.AddParameters(result.BccRecipients, configuration.Bcc, context);

        // FileId and FileData are set from an alias lookup only when that alias text is non-blank;
        // otherwise they stay null. For example, FileAlias "doc" with an empty DataAlias gives the
        // ID resolved for "doc" and a null FileData.
        foreach (var attachment in configuration.Attachments)
        {
            result.Attachments.Add(new MailAttachmentMeta
            {
                FileName = context.CompileParameter(attachment.FileName),
                FileId = string.IsNullOrWhiteSpace(attachment.FileAlias)
                    ? null
                    : context.ResolveAlias(attachment.FileAlias).ID,
                FileData = string.IsNullOrWhiteSpace(attachment.DataAlias)
                    ? null
                    : context.ResolveAlias(attachment.DataAlias).ID
            });
        }

        return result;
    }

    /// <summary>
    /// Mirror of CompileAction: builds a new configuration from the action and replaces any
    /// sendMail block the specification already held.
    /// </summary>
    protected override void DecompileAction(SendMailAction action, ActionCompactNodeSpecification specification
        , ActionFlowDecompilationContext context)
    {
        var configuration = new SendMailActionCompactConfiguration
        {
            Sender = context.DecompileParameter(action.Sender, action),
            Subject = context.DecompileParameter(action.Subject, action),
            Body = context.DecompileParameter(action.Body, action),
            HtmlBody = action.HtmlBody,
            CancelOnError = action.CancelOnError
        };

        EntityCompactConversion.AddParameters(configuration.Recipients, action.Recipients, action, context);
        EntityCompactConversion.AddParameters(configuration.Cc, action.CCRecipients, action, context);
        EntityCompactConversion.AddParameters(configuration.Bcc, action.BccRecipients, action, context);

        foreach (var attachment in action.Attachments ?? [])
        {
            // Blank IDs give a null alias, and non-blank ones are looked up against the action to
            // recover the alias name.
            configuration.Attachments.Add(new MailAttachmentCompactSpecification
            {
                FileName = context.DecompileParameter(attachment.FileName, action),
                FileAlias = string.IsNullOrWhiteSpace(attachment.FileId)
                    ? null
                    : context.ResolveAliasById(action,  attachment.FileId),
                DataAlias = string.IsNullOrWhiteSpace(attachment.FileData)
                    ? null
                    : context.ResolveAliasById(action,  attachment.FileData)
            });
        }

        specification.SendMail = configuration;
    }
}
