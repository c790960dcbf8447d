/*
 * Holds the clipboard, drag and selection state of a card editor and edits a tree of card controls
 * in which containers hold child controls. Copy stores a JSON clone of the control with fresh ids
 * throughout. Cut keeps the live control and marks its subtree as not accepting pastes. Paste
 * inserts the stored control relative to a target, then either clears the clipboard after a cut or
 * re-copies it so the next paste is a new instance. Tree lookups match by ControlId, and moves
 * reset drop flags across the whole tree.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Silver.Models.EditModel;
using Silver.Models.Template;
using Newtonsoft.Json;

namespace Silver.Services.EditorServices;

public class CardEditorService : ICardEditorService
{
    /// <summary>
    /// TypeNameHandling.Auto writes a type name wherever the runtime type differs from the declared
    /// one, so a clone taken as ICardControl comes back as the same concrete class; default and
    /// null members are left out of the JSON.
    /// </summary>
    private JsonSerializerSettings settings = new JsonSerializerSettings
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto
    };

    /// <summary>
    /// True when the clipboard holds the live control from CutItem, false for a detached clone from
    /// CopyItem; Paste reads it to decide whether to remove the original and whether to keep the
    /// clipboard.
    /// </summary>
    public bool ClipboardIsCut = false;

    public ICardControl EditCard { get; set; }
    public ICardControl DraggedItem { get; set; }
    public ICardControl ClipboardItem { get; private set; }
    public ICardContainer ClipboardItemOriginalParent { get; private set; }

    public event Action<Guid> OnEditCardControlSelect;
    public event Action<string> OnEditCardDeselect;


    /// <summary>
    /// Deep copy by a round trip through JSON with the shared settings. An edit model gets a new
    /// ChangeTracker, so the clone tracks changes apart from its source.
    /// </summary>
    public T Clone<T>(T obj)
    {
        var serialized = JsonConvert.SerializeObject(obj, typeof(T), settings);
        T result = JsonConvert.DeserializeObject<T>(serialized, settings);
        if (result is BaseEditModel baseModel)
        {
            baseModel.AttachTracker(new ChangeTracker(),true);
        }
        return result;
    }

    /// <summary>
    /// Depth-first, gives the control and every descendant a new Guid. A pasted copy that kept its
    /// source's ids could lead FindCardsParent, which matches by ControlId, to the source's parent
    /// instead.
    /// </summary>
    internal static void RegenerateControlIds(ICardControl card)
    {
        card.ControlId = Guid.NewGuid();
        if (card is ICardContainer container && container.Controls != null)
        {
            foreach (var child in container.Controls)
            {
                RegenerateControlIds(child);
            }
        }
    }

    public void CopyItem(ICardControl card, ICardContainer originalParent)
    {
        //reset the previouse pasteable containers
        if (ClipboardItem is ICardContainer existingContainer)
        {
            SetAllowPasteDeep(existingContainer, true);
        }

        // The clone goes on the clipboard rather than card, so later edits to the original don't
        // change what gets pasted.
        ClipboardItem = Clone<ICardControl>(card);
        RegenerateControlIds(ClipboardItem); //Create a new guid in the tree
        ClipboardItemOriginalParent = originalParent;
        ClipboardIsCut = false;
    }

    public void CutItem(ICardControl card, ICardContainer originalParent)
    {
        //reset the previouse pasteable containers
        if (ClipboardItem is ICardContainer existingContainer)
        {
            SetAllowPasteDeep(existingContainer, true);
        }

        // A cut keeps the live instance and its ids, since it moves rather than copies.
        ClipboardItem = card;
        if (ClipboardItem is ICardContainer container)
        {
            // Blocks pasting into the cut control or anything under it, which would place it
            // inside itself; Paste lifts the block once the move is done.
            SetAllowPasteDeep(container, false);
        }

        ClipboardItemOriginalParent = originalParent;
        ClipboardIsCut = true;
    }

    public void Paste(ICardControl control, ICardContainer parent, CardPasteTypes pasteType)
    {
        if (ClipboardIsCut) //a cut control leaves its place first, so that a paste in the same container finds its target
        {
            ClipboardItemOriginalParent.Controls.Remove(ClipboardItem);
        }

        // IndexOf runs after any cut removal above. Example: parent [A, B, C] with B cut and
        // pasted After C: B is removed to give [A, C], IndexOf(C) is 1, and B goes in at 2, giving
        // [A, C, B].
        switch (pasteType)
        {
            case CardPasteTypes.Inside:
                // Inside ignores parent and appends to the target's own Controls; a target that is
                // not a container receives nothing.
                if (control is ICardContainer container)
                {
                    container.Controls.Add(ClipboardItem);
                }
                break;

            case CardPasteTypes.Replace:
                // The index is read before the target is removed, so the clipboard control takes
                // the target's exact slot.
                var index = parent.Controls.IndexOf(control);
                parent.Controls.Remove(control);
                parent.Controls.Insert(index, ClipboardItem);
                break;

            case CardPasteTypes.After:
                var after = parent.Controls.IndexOf(control);
                parent.Controls.Insert(after + 1, ClipboardItem);
                break;

            case CardPasteTypes.Before:
                var before = parent.Controls.IndexOf(control);
                parent.Controls.Insert(before, ClipboardItem);
                break;
        }

        if (ClipboardIsCut) //if its cut we delete the stored control
        {
            if (ClipboardItem is ICardContainer pasted) //the pasted containers take pastes again
            {
                SetAllowPasteDeep(pasted, true);
            }
            ClipboardItem = null;
            ClipboardItemOriginalParent = null;
        }
        else //if its copy we make another ell to past
        {
            // Clones the just-pasted control again with new ids, so the next paste is not the
            // instance already in the tree.
            CopyItem(ClipboardItem, ClipboardItemOriginalParent);
        }


    }

    public void SelectEditCard(ICardControl control)
    {
        // The old id is captured before EditCard is replaced; the deselect for the old control is
        // raised before the select for the new one, and the first selection raises no deselect.
        var prevEditCard = EditCard?.ControlId.ToString();
        EditCard = control;

        if (prevEditCard != null)
        {
            OnEditCardDeselect?.Invoke(prevEditCard);
        }

        OnEditCardControlSelect?.Invoke(EditCard.ControlId);
    }

    public void MoveBefore(ICardContainer rootContainer, ICardContainer beforeThisContainer, ICardControl card)
    {
        // The card is removed before the target index is read: [A, B, C] moving A before C gives
        // [B, C], IndexOf(C) is 1, result [B, A, C]; reading the index first would put A after C.
        // Nothing happens if the card isn't under rootContainer.
        ICardContainer parent = FindCardsParent(rootContainer, card);
        if (parent != null)
        {
            parent.Controls.Remove(card);
            ICardContainer toAddParent = FindCardsParent(rootContainer, beforeThisContainer);
            int toAddIndex = toAddParent.Controls.IndexOf(beforeThisContainer);
            toAddParent.Controls.Insert(toAddIndex, card);
            SetAllowDropDeep(rootContainer, true);
        }
    }

    /// <summary>
    /// Sets the flag on container and recursively on every nested container; controls that are not
    /// containers are skipped.
    /// </summary>
    public void SetAllowDropDeep(ICardContainer container, bool value)
    {
        container.AllowDrop = value;
        if (container.Controls != null)
        {
            foreach (var child in container.Controls)
            {
                if (child is ICardContainer childContainer)
                {
                    SetAllowDropDeep(childContainer, value);
                }
            }
        }
    }

    public void SetAllowPasteDeep(ICardContainer container, bool value)
    {
        container.AllowPaste = value;
        if (container.Controls != null)
        {
            foreach (var child in container.Controls)
            {
                if (child is ICardContainer childContainer)
                {
                    SetAllowPasteDeep(childContainer, value);
                }
            }
        }
    }

    public void MoveControl(ICardContainer rootContainer, ICardContainer TargetContainer, ICardControl card)
    {
        // Skips a null card or target and a card already directly in the target by reference; the
        // parent check below catches the same case by ControlId.
        if (card != null && TargetContainer != null && (TargetContainer.Controls == null || !TargetContainer.Controls.Any(x => x == card)))
        {
            ICardContainer parent = FindCardsParent(rootContainer, card);
            if (parent == TargetContainer)
            {
                return;
            }
            if (parent != null)
            {
                parent.Controls.Remove(card);
                if (TargetContainer.Controls == null)
                {
                    TargetContainer.Controls = [];
                }
                TargetContainer.Controls.Add(card);
                SetAllowDropDeep(rootContainer, true);
            }
        }
    }

    /// <summary>
    /// Depth-first: a container's own children are checked before descending, and the first match
    /// in list order wins. Returns null when the card is nowhere below container.
    /// </summary>
    public ICardContainer FindCardsParent(ICardContainer container, ICardControl card)
    {
        if (container.Controls != null && container.Controls.Any(x => x.ControlId == card.ControlId))
        {
            return container;
        }
        else
        {
            if (container.Controls != null)
            {
                foreach (var child in container.Controls)
                {
                    if (child is ICardContainer childContainer)
                    {
                        ICardContainer parent = FindCardsParent(childContainer, card);
                        if (parent != null)
                        {
                            return parent;
                        }
                    }
                }
            }
            return null;
        }
    }
}
