/*
 * Remembers the inputs last applied to a star badge so the caller can skip relayout when nothing
 * changed. It also computes the badge offset and the star-count label.
 */
namespace TitanWorlds.GameIntegration
{
    // Native StarDetail.RefreshDisplay moves this packed anchor every frame.
    // The caller applies it only when the visible badge state changes.
    internal struct StarmapBadgeLayout
    {
        private int lastId;
        private int lastLanguage;
        private string lastText;
        private object lastFont;
        private bool lastBubbleActive;

        internal bool Changed(int id, string text, bool bubbleActive, object font, int language)
        {
            // Fonts are compared by reference.
            if (id == lastId && lastText == text && lastBubbleActive == bubbleActive &&
                lastFont == font && lastLanguage == language) return false;
            // Storing the new state makes the next identical call return false.
            lastId = id;
            lastText = text;
            lastBubbleActive = bubbleActive;
            lastFont = font;
            lastLanguage = language;
            return true;
        }

        internal void Reset()
        {
            // After a reset, the next Changed call reports a change unless its inputs equal the
            // defaults: id 0, null text and font, language 0 and bubble off.
            this = default(StarmapBadgeLayout);
        }

        internal static float Offset(float preferredWidth, bool bubbleActive)
        {
            // For example, width 40 with the bubble active gives 70.
            return preferredWidth + 6f + (bubbleActive ? 24f : 0f);
        }

        internal static string StarLabel(int count, bool hasGlyph, bool chinese)
        {
            // The glyph takes priority over language, so a count of 5 in Chinese without a glyph
            // gives "5星".
            return count + (hasGlyph ? "★" : chinese ? "星" : "S");
        }
    }
}
