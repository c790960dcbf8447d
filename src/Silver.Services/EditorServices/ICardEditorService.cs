using Silver.Models.Template;

namespace Silver.Services.EditorServices
{
    /// <summary>
    /// Where a paste places the clipboard card relative to the target control given to Paste.
    /// </summary>
    public enum CardPasteTypes
    {
        /// <summary>
        /// Into the target as a child.
        /// </summary>
        Inside,
        /// <summary>
        /// In place of the target.
        /// </summary>
        Replace,
        /// <summary>
        /// After the target within the same parent.
        /// </summary>
        After,
        /// <summary>
        /// Before the target within the same parent.
        /// </summary>
        Before
    }

    /// <summary>
    /// Card editor state: the clipboard, the item being dragged and the card being edited, plus
    /// events for selecting and deselecting cards.
    /// </summary>
    public interface ICardEditorService
    {
        /// <summary>
        /// Null while nothing is copied or cut.
        /// </summary>
        ICardControl? ClipboardItem { get; }
        /// <summary>
        /// Not nullable, unlike ClipboardItem. It keeps the container the clipboard card came from.
        /// </summary>
        ICardContainer ClipboardItemOriginalParent { get; }

        /// <summary>
        /// The card currently being dragged, or null when no drag is under way.
        /// </summary>
        ICardControl? DraggedItem { get; set; }
        /// <summary>
        /// The card whose properties are open for editing.
        /// </summary>
        ICardControl EditCard { get; set; }
        /// <summary>
        /// Raised with a Guid when a card control is selected.
        /// </summary>
        event Action<Guid>? OnEditCardControlSelect;
        /// <summary>
        /// Raised with a string when a card is deselected.
        /// </summary>
        event Action<string>? OnEditCardDeselect;

        /// <summary>
        /// Clones the given object by serializing and deserializing it using Newtonsoft.Json.
        /// Any readonly properties will be set on the original instance.
        /// </summary>
        /// <typeparam name="T">The type of the object to clone.</typeparam>
        /// <param name="obj">The object to clone.</param>
        /// <returns>A clone of the given object.</returns>
        T Clone<T>(T obj);

        /// <summary>
        /// Copies the specified card to item to stage. 
        /// Will remove CopyTo, IfFalse and IfTrue propertyvalues.
        /// Will also remove user settings.
        /// </summary>
        /// <param name="card">The card.</param>
        /// <param name="originalParent">The original parent.</param>
        void CopyItem(ICardControl card, ICardContainer originalParent);

        /// <summary>
        /// Cuts the specified card to a stage.
        /// </summary>
        /// <param name="card">The card.</param>
        /// <param name="originalParent">The original parent.</param>
        void CutItem(ICardControl card, ICardContainer originalParent);

        // Finds the parent of the requested card.
        ICardContainer? FindCardsParent(ICardContainer container, ICardControl card);

        /// <summary>
        /// Moves the card to the targeted container
        /// </summary>
        /// <param name="TargetContainer">The targeted container from another container</param>
        /// <param name="card">The card to move</param>
        void MoveControl(ICardContainer rootContainer, ICardContainer TargetContainer, ICardControl card);

        /// <summary>
        /// Moves a card before a parent container.
        /// </summary>
        /// <param name="rootContainer"></param>
        /// <param name="beforeThisContainer"></param>
        /// <param name="card"></param>
        void MoveBefore(ICardContainer rootContainer, ICardContainer beforeThisContainer, ICardControl card);

        /// <summary>
        /// Pastes the clipboard.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="pasteType">Type of the paste.</param>
        void Paste(ICardControl control, ICardContainer parent, CardPasteTypes pasteType);

        /// <summary>
        /// Select a new card control to open the property tabs.
        /// </summary>
        /// <param name="control">The control.</param>
        void SelectEditCard(ICardControl control);

        /// <summary>
        /// Sets the allow dropping in given container to given boolean deep through all children.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        void SetAllowDropDeep(ICardContainer container, bool value);

        /// <summary>
        /// Sets the allow pasting in given container to given boolean deep through all children.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        void SetAllowPasteDeep(ICardContainer container, bool value);
    }
}
