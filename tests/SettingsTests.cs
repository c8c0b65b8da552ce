/*
 * Tests for how SolvanoSettings persists and derives its values. A fresh instance's constructor
 * reads back what another instance saved. SaveLanguage writes only the language, LoadSettings
 * throws away edits that were not saved, and a broken settings file leaves the defaults in place.
 * DeviceIp is derived from IpAddress, and the GUI translation classes take their texts from
 * Global.Settings.Language when they are constructed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using BralaRo.Source;
using Xunit;

namespace BralaRo.Tests
{
    /// <summary>
    /// The "Solvano" collection also holds the watcher and command tests, so xUnit runs them one
    /// after another; they all share the one settings file and the static Global.Settings.
    /// </summary>
    [Collection("Solvano")]
    public class SettingsTests
    {
        [Fact]
        public void WhatOneInstanceSavesANewInstanceLoads()
        {
            // Several values here differ from the defaults (PaymentWindow true, Language None), so
            // a field that was not written would show up as a mismatch after loading.
            SolvanoSettings saved = new SolvanoSettings
            {
                Language = SolvanoSettings.Translation.French, IpAddress = "127.0.0.1", TcpKey = "key", Directory = "/tmp/till/",
                PaymentWindow = false, RejectNegativeAmount = true, DelayDeletingSubtotale = 1500, BlockCoinRecycleHigh = 90,
            };
            // The alert list is cleared first, so the loaded list must hold exactly the one
            // channel added here.
            saved.AlertMinCoinsChannel.Clear();
            saved.AlertMinCoinsChannel.Add(new ChannelData(200, 7, "EURO"));
            saved.SaveSettings();

            // No LoadSettings call is made, so the constructor alone must read the saved file.
            SolvanoSettings loaded = new SolvanoSettings();
            Assert.Equal(SolvanoSettings.Translation.French, loaded.Language);
            Assert.Equal(IPAddress.Loopback, loaded.DeviceIp);
            Assert.Equal(("key", "/tmp/till/", false, true, 1500, 90), (loaded.TcpKey, loaded.Directory, loaded.PaymentWindow, loaded.RejectNegativeAmount, loaded.DelayDeletingSubtotale, loaded.BlockCoinRecycleHigh));
            ChannelData channel = Assert.Single(loaded.AlertMinCoinsChannel);
            Assert.Equal((200, 7, "EURO"), (channel.Value, channel.Level, channel.Currency));
        }

        [Fact]
        public void SaveLanguageSavesTheLanguageAlone()
        {
            SolvanoSettings settings = new SolvanoSettings { Directory = "/saved/" };
            settings.SaveSettings();
            settings.Language = SolvanoSettings.Translation.German;
            // Directory is changed after the full save, so finding "/saved/" later shows that
            // SaveLanguage wrote nothing but the language.
            settings.Directory = "/unsaved/";
            settings.SaveLanguage();

            SolvanoSettings loaded = new SolvanoSettings();
            loaded.LoadLanguage();
            Assert.Equal(SolvanoSettings.Translation.German, loaded.Language);
            Assert.Equal("/saved/", loaded.Directory);
        }

        [Fact]
        public void LoadSettingsDropsAnUnsavedEdit()
        {
            SolvanoSettings settings = new SolvanoSettings { NotificationCenter = true };
            settings.SaveSettings();
            settings.NotificationCenter = false;
            settings.AlertMaxNotesChannel.Add(new ChannelData(500, 3, "EURO"));

            // Both kinds of edit are undone: the scalar flag returns to the saved true, and the
            // added alert channel disappears.
            settings.LoadSettings();
            Assert.True(settings.NotificationCenter);
            Assert.DoesNotContain(settings.AlertMaxNotesChannel, c => c.Level == 3 && c.Value == 500);
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefaults()
        {
            // The settings file sits in the common application data folder, in a subfolder named
            // after the running process.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Process.GetCurrentProcess().ProcessName, "Settings.xml");
            // The save makes sure the file and its folder exist before the test overwrites it with
            // truncated XML.
            new SolvanoSettings { PaymentWindow = false }.SaveSettings();
            File.WriteAllText(file, "<SolvanoSettings><PaymentWindow>");

            // The saved PaymentWindow=false cannot be read back, so the defaults appear:
            // PaymentWindow true, Language None and empty alert lists.
            SolvanoSettings settings = new SolvanoSettings();
            Assert.True(settings.PaymentWindow);
            Assert.Equal(SolvanoSettings.Translation.None, settings.Language);
            Assert.Empty(settings.AlertMinNotesChannel);
        }

        [Fact]
        public void DeviceIpFollowsIpAddress()
        {
            SolvanoSettings settings = new SolvanoSettings { IpAddress = "192.0.2.7" };
            Assert.Equal(IPAddress.Parse("192.0.2.7"), settings.DeviceIp);
            // An unparsable string and an empty one both give null for DeviceIp; neither throws.
            settings.IpAddress = "not an address";
            Assert.Null(settings.DeviceIp);
            settings.IpAddress = "";
            Assert.Null(settings.DeviceIp);
        }

        [Fact]
        public void WindowTextsFollowTheLanguage()
        {
            // Each translation window object reads the language when it is created, so switching
            // to Italian only affects instances made afterwards.
            Global.Settings = new SolvanoSettings { Language = SolvanoSettings.Translation.German };
            Assert.Equal("Trennen", new GuiTranslation.SolvanoConnectedWindow().Btn_Disconnect);
            Assert.Equal("Sparen", new GuiTranslation.SolvanoSettingWindow().Btn_Save);
            Global.Settings.Language = SolvanoSettings.Translation.Italian;
            Assert.Equal("Sei sicuro?", new GuiTranslation.SolvanoConnectedWindow().QuestionClosing);
        }
    }
}
