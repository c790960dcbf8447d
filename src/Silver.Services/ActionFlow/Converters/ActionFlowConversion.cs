/*
 * Shared helpers used by the node converters: button styles mapped both ways, input types mapped
 * between the compact and platform enums, and the variable type an input control produces. Input
 * types are matched by enum member name through ToString and Enum.TryParse. A type therefore
 * converts only if both enums define a member with the same name; otherwise
 * ActionFlowCompilationException is thrown.
 */
using System;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

internal static class ActionFlowConversion
{
    public static SilverButtonStyle CompileButton(ActionCompactButtonStyle specification)
    {
        if (specification == null)
        {
            return new SilverButtonStyle();
        }

        return new SilverButtonStyle
        {
            ButtonText = specification.Text,
            Icon = specification.Icon,
            IconFirst = specification.IconFirst,
            IconOnly = specification.IconOnly,
            ButtonClass = specification.CssClass
        };
    }

    /// <summary>
    /// Returns null only for a null button, and copies the five fields one to one otherwise.
    /// </summary>
    public static ActionCompactButtonStyle DecompileButton(SilverButtonStyle button)
    {
        if (button == null)
        {
            return null;
        }

        return new ActionCompactButtonStyle
        {
            Text = button.ButtonText,
            Icon = button.Icon,
            IconFirst = button.IconFirst,
            IconOnly = button.IconOnly,
            CssClass = button.ButtonClass
        };
    }

    /// <summary>
    /// None is rejected before the name lookup because it stands for an unset field rather than a
    /// real input type.
    /// </summary>
    public static InputActionTypes CompileInputType(ActionCompactInputType type)
    {
        if (type == ActionCompactInputType.None)
        {
            throw new ActionFlowCompilationException("Input field type is required.");
        }

        if (!Enum.TryParse<InputActionTypes>(type.ToString(), out InputActionTypes result))
        {
            throw new ActionFlowCompilationException($"Input type '{type}' is not supported by Silver.");
        }

        return result;
    }

    /// <summary>
    /// No None check is needed here: any platform type whose name has no compact counterpart fails
    /// TryParse and throws.
    /// </summary>
    public static ActionCompactInputType DecompileInputType(InputActionTypes type)
    {
        if (!Enum.TryParse<ActionCompactInputType>(type.ToString(), out ActionCompactInputType result))
        {
            throw new ActionFlowCompilationException($"Input type '{type}' is not supported by the compact specification.");
        }

        return result;
    }

    /// <summary>
    /// Picks the variable type from the control type, and for some controls from its settings. A
    /// null or unrelated settings object takes the single-value branch.
    /// </summary>
    public static ActionVariableTypes GetInputVariableType(InputActionTypes type, IInputSettings settings)
    {
        switch (type)
        {
            case InputActionTypes.Slider:
            case InputActionTypes.Switch:
                return ActionVariableTypes.Boolean;

            case InputActionTypes.Color:
                return ActionVariableTypes.Color;

            case InputActionTypes.Calendar:
            case InputActionTypes.DateTimePicker:
                return ActionVariableTypes.DateTime;

            case InputActionTypes.FileUpload:
                // Only a FileUploadInputSettings with AllowMultipleFiles set gives File; any other
                // settings give Attachment.
                return settings is FileUploadInputSettings { AllowMultipleFiles: true }
                    ? ActionVariableTypes.File
                    : ActionVariableTypes.Attachment;

            case InputActionTypes.CheckBoxList:
            case InputActionTypes.ListBox:
            case InputActionTypes.DropDownList:
                // Multi-select list controls map to Number and single-select ones to String,
                // decided by SourceBaseSettings.IsMultiSelect.
                return settings is SourceBaseSettings { IsMultiSelect: true }
                    ? ActionVariableTypes.Number
                    : ActionVariableTypes.String;

            // Text-like controls and any type not listed above produce a String variable.
            default:
                return ActionVariableTypes.String;
        }
    }
}
