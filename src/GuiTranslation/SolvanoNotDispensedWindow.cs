/*
 * Picks the one not-dispensed banner text for the language in Global.Settings.Language, once, in
 * the constructor, and exposes it through a read-only property; the class has no access modifier,
 * so it is internal to its assembly.
 */
using BralaRo.Source;

namespace BralaRo.GuiTranslation
{
    /// <summary>
    /// Gestisce le traduzioni delle gui per SolvanoNotDispensedWindow
    /// </summary>
    class SolvanoNotDispensedWindow
    {
        /// <summary>
        /// Ottiene la traduzione di Tb_NotDispensedString
        /// </summary>
        public string Tb_NotDispensedString { get; private set; }
        /// <summary>
        /// Crea una nuova istanza di SolvanoNotDispensedWindow
        /// </summary>
        public SolvanoNotDispensedWindow()
        {
            // The language is read only here, so an instance keeps its text after the setting
            // changes; a value that matches none of the five cases leaves Tb_NotDispensedString
            // null.
            switch (Global.Settings.Language)
            {
                case SolvanoSettings.Translation.Italian:
                    Tb_NotDispensedString = "NON EROGATO";
                    break;
                case SolvanoSettings.Translation.English:
                    Tb_NotDispensedString = "NOT DISPENSED";
                    break;
                case SolvanoSettings.Translation.Spanish:
                    Tb_NotDispensedString = "NO DISPENSADO";
                    break;
                case SolvanoSettings.Translation.French:
                    Tb_NotDispensedString = "NON DISPENSÉ";
                    break;
                case SolvanoSettings.Translation.German:
                    Tb_NotDispensedString = "NICHT ABGEZOGEN";
                    break;
            }
        }
    }
}
