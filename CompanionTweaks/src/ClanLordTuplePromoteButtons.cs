/*
 * Injects a small widget fragment into the ClanLordTuple prefab: a horizontal panel holding two
 * fixed-size buttons, appended to the children of the row's inner list panel that the XPath
 * selects. Each button's Command.Click names a mixin command, and its IsVisible binds with @ to a
 * mixin flag, so each button appears only for heroes that pass the matching check. UIExtenderEx
 * calls GetPrefabExtension and inserts the returned document's root element at Position.
 */
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs;

namespace CompanionTweaks
{
    /// <summary>
    /// Adds two action buttons to every clan-member tuple (ClanLordTuple prefab) on the clan screen.
    /// </summary>
    [PrefabExtension(
        "ClanLordTuple",
        "descendant::Prefab/Window/ButtonWidget/Children/ListPanel/Children")]
    public sealed class ClanLordTuplePromoteButtons : PrefabExtensionInsertPatch
    {
        /// <summary>
        /// Identifier under which UIExtenderEx tracks this patch.
        /// </summary>
        public override string Id => "CompanionTweaks.ClanLordTuple.PromoteButtons";

        // Append at the end of the row's children list; the bindings resolve against the
        // ClanLordItemVMMixin members (CanPromoteCompanion, CanAdoptAsFamily, the Execute* commands).
        public override int Position => int.MaxValue;

        /// <summary>
        /// Binding names here must match the mixin members exactly, or clicks do nothing and
        /// visibility fails to bind. DoNotAcceptEvents on each label lets the click reach its
        /// button. The width works out to 2 × (76 + 3 + 3) = 164 for the buttons, plus 6 + 6 of
        /// panel margin, 176 in all. The labels are fixed text, not localized strings.
        /// </summary>
        private const string ExtensionXml =
@"<ListPanel
            WidthSizePolicy=""CoverChildren"" HeightSizePolicy=""CoverChildren""
            HorizontalAlignment=""Right"" VerticalAlignment=""Center""
            StackLayout.LayoutMethod=""HorizontalLeftToRight""
            MarginLeft=""6"" MarginRight=""6"">
          <Children>
            <ButtonWidget Id=""CompanionTweaksToClanMemberButton"" DoNotPassEventsToChildren=""true""
                          WidthSizePolicy=""Fixed"" HeightSizePolicy=""Fixed""
                          SuggestedWidth=""76"" SuggestedHeight=""34""
                          HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                          MarginLeft=""3"" MarginRight=""3""
                          Brush=""Party.TalkSlot.Background""
                          Command.Click=""ExecutePromoteAsClanMember""
                          IsVisible=""@CanPromoteCompanion"">
              <Children>
                <TextWidget WidthSizePolicy=""StretchToParent"" HeightSizePolicy=""StretchToParent""
                            HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                            Brush=""Clan.Tuple.Name.Text""
                            Brush.TextHorizontalAlignment=""Center""
                            Brush.TextVerticalAlignment=""Center""
                            Text=""转家臣"" DoNotAcceptEvents=""true"" />
              </Children>
            </ButtonWidget>

            <ButtonWidget Id=""CompanionTweaksAdoptButton"" DoNotPassEventsToChildren=""true""
                          WidthSizePolicy=""Fixed"" HeightSizePolicy=""Fixed""
                          SuggestedWidth=""76"" SuggestedHeight=""34""
                          HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                          MarginLeft=""3"" MarginRight=""3""
                          Brush=""Party.TalkSlot.Background""
                          Command.Click=""ExecutePromoteAsFamily""
                          IsVisible=""@CanAdoptAsFamily"">
              <Children>
                <TextWidget WidthSizePolicy=""StretchToParent"" HeightSizePolicy=""StretchToParent""
                            HorizontalAlignment=""Center"" VerticalAlignment=""Center""
                            Brush=""Clan.Tuple.Name.Text""
                            Brush.TextHorizontalAlignment=""Center""
                            Brush.TextVerticalAlignment=""Center""
                            Text=""收养"" DoNotAcceptEvents=""true"" />
              </Children>
            </ButtonWidget>
          </Children>
        </ListPanel>";

        /// <summary>
        /// Builds a new document on each call. LoadXml throws XmlException if the fragment is not
        /// well-formed, and it needs exactly one root element, here the outer ListPanel.
        /// </summary>
        public override XmlDocument GetPrefabExtension()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(ExtensionXml);
            return document;
        }
    }
}
