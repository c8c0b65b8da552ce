/*
 * Lets the user choose the interface language from five fixed options and records the choice in
 * Global.Settings. Window_Loaded fills the combo box and attaches the change handler. It then
 * preselects Italian for an it-IT culture or English otherwise, which fires the handler to
 * translate the window's texts and set Language. Save persists the choice with SaveLanguage, while
 * Close resets Language to None without saving.
 */
using BralaRo.Source;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace BralaRo
{
  public partial class SolvanoSelectLanguageWindow : Window
  {
    public SolvanoSelectLanguageWindow()
    {
      InitializeComponent();
    }
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      Cb_SelectLang.Items.Add(new ComboBoxItem { Content = "Italiano", Name = "IT" });
      Cb_SelectLang.Items.Add(new ComboBoxItem { Content = "English", Name = "EN" });
      Cb_SelectLang.Items.Add(new ComboBoxItem { Content = "Español", Name = "ES" });
      Cb_SelectLang.Items.Add(new ComboBoxItem { Content = "Français", Name = "FR" });
      Cb_SelectLang.Items.Add(new ComboBoxItem { Content = "Deutsch", Name = "DE" });
      // The handler is attached before the preselection so that the initial choice already
      // translates the window and sets Language.
      Cb_SelectLang.SelectionChanged += Cb_SelectLang_SelectionChanged;
      // Only the exact culture name it-IT maps to Italian; it-CH or de-DE, for example, fall back
      // to English.
      string windowsLang = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
      if (windowsLang == "it-IT")
      {
        foreach (ComboBoxItem item in Cb_SelectLang.Items)
        {
          if (item.Name == "IT")
          { item.IsSelected = true; break; }
        }
      }
      else
      {
        foreach (ComboBoxItem item in Cb_SelectLang.Items)
        {
          if (item.Name == "EN")
          { item.IsSelected = true; break; }
        }
      }
    }
    private void Btn_Close_Click(object sender, RoutedEventArgs e)
    {
      // Overwrites the language the selection handler already stored, so closing leaves no
      // language chosen.
      Global.Settings.Language = SolvanoSettings.Translation.None;
      Close();
    }
    private void Btn_Save_Click(object sender, RoutedEventArgs e)
    {
      Global.Settings.SaveLanguage();
      Close();
    }
    private void Cb_SelectLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The Name values set in Window_Loaded are the switch keys; a name with no case changes
      // neither the texts nor Language.
      var StrLangName = (Cb_SelectLang.SelectedItem as ComboBoxItem).Name;
      switch (StrLangName)
      {
        case "IT":
          Lbl_SelectLang.Content = "Seleziona lingua:";
          Btn_Close.Content = "Chiudi";
          Btn_Save.Content = "Avanti";
          Global.Settings.Language = SolvanoSettings.Translation.Italian;
          break;
        case "EN":
          Lbl_SelectLang.Content = "Select language:";
          Btn_Close.Content = "Close";
          Btn_Save.Content = "Next";
          Global.Settings.Language = SolvanoSettings.Translation.English;
          break;
        case "ES":
          Lbl_SelectLang.Content = "Seleccione el idioma:";
          Btn_Close.Content = "Cerrar";
          Btn_Save.Content = "Siguiente";
          Global.Settings.Language = SolvanoSettings.Translation.Spanish;
          break;
        case "FR":
          Lbl_SelectLang.Content = "Choisir la langue:";
          Btn_Close.Content = "Fermer";
          Btn_Save.Content = "Suivant";
          Global.Settings.Language = SolvanoSettings.Translation.French;
          break;
        case "DE":
          Lbl_SelectLang.Content = "Sprache auswählen:";
          Btn_Close.Content = "Schließen";
          Btn_Save.Content = "Nächster";
          Global.Settings.Language = SolvanoSettings.Translation.German;
          break;
      }
    }
  }
}
