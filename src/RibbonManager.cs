/*
 * Builds, gates and removes the plugin's ribbon tab. CreateRibbonButton adds the tab with three
 * panels and five buttons, each wired to its command handler. UpdateLicenseGatedControls then
 * enables the style and batch buttons only for an Enterprise license, and SetPluginButtonsEnabled
 * switches every button off or back on. RibbonInitializer subscribes to document events at load:
 * it adds the tab when a drawing is active and the tab is missing, and removes it when no drawing
 * is active. Lookups find the tab through Strings.TabId, and most methods swallow exceptions so a
 * ribbon error does not reach the host.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Windows.Controls;

namespace CulvertBuilder
{
	public partial class RibbonManager
	{

		#region Create_RibbonButton
		/// <summary>
		/// Returns without change if the ribbon isn't loaded yet or a tab with Strings.TabId
		/// already exists, so repeated document events never add a second tab. Buttons are created
		/// enabled, and callers apply license gating afterwards.
		/// </summary>
		public static void CreateRibbonButton()
		{
			RibbonControl ribbon = ComponentManager.Ribbon;
			if (ribbon == null)
				return;

			// Check if tab already exists
			RibbonTab existingTab = ribbon.Tabs.FirstOrDefault(tab => tab.Id == Strings.TabId);
			if (existingTab != null)
				return;

			// Create tab
			RibbonTab tab = new RibbonTab
			{
				Title = Strings.TabTitle,
				Id = Strings.TabId
			};
			// The tab is added to the ribbon before its panels are filled. Panels appear in the
			// order they are added: auto, style, help.
			ribbon.Tabs.Add(tab);

			// Panel for Auto Mode
			RibbonPanelSource autoPanelSource = new RibbonPanelSource
			{
				Title = Strings.AutoPanelTitle
			};
			RibbonPanel autoPanel = new RibbonPanel { Source = autoPanelSource };
			tab.Panels.Add(autoPanel);

			// Panel for Style
			RibbonPanelSource stylePanelSource = new RibbonPanelSource
			{
				Title = Strings.StylePanelTitle
			};
			RibbonPanel stylePanel = new RibbonPanel { Source = stylePanelSource };
			tab.Panels.Add(stylePanel);

			// Panel for Help
			RibbonPanelSource helpPanelSource = new RibbonPanelSource
			{
				Title = Strings.HelpPanelTitle
			};
			RibbonPanel helpPanel = new RibbonPanel { Source = helpPanelSource };
			tab.Panels.Add(helpPanel);

			// Culvert button
			RibbonButton button = new RibbonButton
			{
				Id = Strings.CulvertButtonId,
				Text = Strings.CulvertButtonText,
				CommandHandler = new RelayCommandHandler(),
				Size = RibbonItemSize.Large,
				ShowText = true,
				ShowImage = true,
				Orientation = System.Windows.Controls.Orientation.Vertical,
				ToolTip = Strings.CulvertButtonTooltip
			};

			// Each image load is wrapped separately, so a missing or unreadable resource leaves
			// the button without that image instead of stopping the tab build.
			try
			{
				button.Image = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Culvert_Small());
			}
			catch { }
			try
			{
				button.LargeImage = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Culvert_Large());
			}
			catch { }

			// The auto panel holds the single-culvert button first and the batch button second.
			autoPanelSource.Items.Add(button);
		
			// Multi_Culvert button
			RibbonButton multiButton = new RibbonButton
			{
				Id = Strings.MultiButtonId,
				Text = Strings.MultiButtonText,
				CommandHandler = new MultiRelayCommandHandler(),
				Size = RibbonItemSize.Large,
				ShowText = true,
				ShowImage = true,
				Orientation = System.Windows.Controls.Orientation.Vertical,
				ToolTip = Strings.MultiButtonTooltip
			};
			try
			{
				multiButton.Image = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Multi_Small());
			}
			catch { }
			try
			{
				multiButton.LargeImage = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Multi_Large());
			}
			catch { }
			autoPanelSource.Items.Add(multiButton);

			// Style Button
			RibbonButton styleButton = new RibbonButton
			{
				Id = Strings.StyleButtonId,
				Text = Strings.StyleButtonText,
				Size = RibbonItemSize.Large,
				ShowText = true,
				ShowImage = true,
				Orientation = System.Windows.Controls.Orientation.Vertical,
				ToolTip = Strings.StyleButtonTooltip,
				CommandHandler = new StyleCommandHandler()

			};
			try
			{
				styleButton.Image = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Style_Small());
			}
			catch { }
			try
			{
				styleButton.LargeImage = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Style_Large());
			}
			catch { }
			stylePanelSource.Items.Add(styleButton);

		
			// Help button
			RibbonButton helpButton = new RibbonButton
			{
				Id = Strings.HelpButtonId,
				Text = Strings.HelpButtonText,
				Size = RibbonItemSize.Large,
				ShowText = true,
				ShowImage = true,
				Orientation = System.Windows.Controls.Orientation.Vertical,
				ToolTip = Strings.HelpButtonTooltip,
				CommandHandler = new HelpCommandHandler()
			};
			try
			{
				helpButton.Image = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Help_Small());
			}
			catch { }
			try
			{
				helpButton.LargeImage = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.Help_Large());
			}
			catch { }
			helpPanelSource.Items.Add(helpButton);

		
			// About button
			RibbonButton aboutButton = new RibbonButton
			{
				Id = Strings.AboutButtonId,
				Text = Strings.AboutButtonText,
				Size = RibbonItemSize.Large,
				ShowText = true,
				ShowImage = true,
				Orientation = System.Windows.Controls.Orientation.Vertical,
				ToolTip = Strings.AboutButtonTooltip,
				CommandHandler = new AboutCommandHandler()
			};
			try
			{
				aboutButton.Image = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.info_Small());
			}
			catch { }
			try
			{
				aboutButton.LargeImage = GdiNativeMethods.LoadImageFromResources(ResourceAccessor.info_Large());
			}
			catch { }
			// About is the second button in the help panel, after Help.
			helpPanelSource.Items.Add(aboutButton);
		}
		#endregion

		#region Remove_Ribbon
		/// <summary>
		/// Removes every tab whose Id or Title matches, ignoring case, so a tab that matches only
		/// by title is removed as well. Any error is swallowed.
		/// </summary>
		public static void RemoveRibbon()
		{
			try
			{
				RibbonControl ribbon = ComponentManager.Ribbon;
				if (ribbon == null)
					return;

				// Check if it's our tab and remove it
				for (int i = ribbon.Tabs.Count - 1; i >= 0; i--)
				{
					// Walking backwards keeps the indices of tabs not yet visited valid after a
					// Remove.
					RibbonTab tab = ribbon.Tabs[i];
					if (string.Equals(tab.Id, Strings.TabId, System.StringComparison.OrdinalIgnoreCase) ||
						string.Equals(tab.Title, Strings.TabTitle, System.StringComparison.OrdinalIgnoreCase))
					{
						ribbon.Tabs.Remove(tab);
					}
				}
			}
			catch
			{
			}
		}
		#endregion

		/// <summary>
		/// Sets IsEnabled on every RibbonButton in every panel of the plugin tab; items that aren't
		/// RibbonButton are skipped. Does nothing if the ribbon or the tab is absent.
		/// </summary>
		public static void SetPluginButtonsEnabled(bool enabled)
		{
			try
			{
				RibbonControl ribbon = ComponentManager.Ribbon;
				if (ribbon == null)
					return;

				// Find your ribbon tab by Id
				RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == Strings.TabId);
				if (tab == null)
					return;

				// Set the enabled state of all buttons in all panels of this tab
				foreach (RibbonPanel panel in tab.Panels)
				{
					foreach (RibbonButton button in panel.Source.Items.OfType<RibbonButton>())
					{
						if (!enabled)
						{
							button.IsEnabled = false;
						}
						else
						{
							button.IsEnabled = true;
						}
					}
				}
				// After restoring base enabled state, enforce license-specific availability.
				if (enabled)
				{
					// Example: with a non-Enterprise license, enabled=true first turns all five
					// buttons on, and this call then turns the style and batch buttons back off.
					UpdateLicenseGatedControls();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// False both when the license type can't be read and when it is any type other than
		/// Enterprise.
		/// </summary>
		private static bool IsEnterpriseLicense()
		{
			return LicenseManager.TryGetLicenseType(out LicenseManager.LicenseType licenseType) &&
				   licenseType == LicenseManager.LicenseType.Enterprise;
		}

		/// <summary>
		/// Always shows the style and batch buttons, enables them only for Enterprise, and
		/// otherwise swaps in the paid add-on tooltip; the other buttons are left untouched. Both
		/// buttons are looked up by Id across all panels, and a missing button is skipped.
		/// </summary>
		public static void UpdateLicenseGatedControls()
		{
			try
			{
				RibbonControl ribbon = ComponentManager.Ribbon;
				if (ribbon == null)
					return;

				RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == Strings.TabId);
				if (tab == null)
					return;

				bool enterprise = IsEnterpriseLicense();
				// allButtons is a deferred query, so each FirstOrDefault walks the panels again.
				var allButtons = tab.Panels.SelectMany(panel => panel.Source.Items.OfType<RibbonButton>());
				RibbonButton styleButton = allButtons.FirstOrDefault(b => b.Id == Strings.StyleButtonId);
				if (styleButton != null)
				{
					styleButton.IsVisible = true;
					styleButton.IsEnabled = enterprise;
					styleButton.ToolTip = enterprise
						? Strings.StyleButtonTooltip
						: "Mass Culvert Creation - optional paid add-on: 300 CHF, optional Enterprise plans for buyers with 10+ seats, optional Demo by appointment, restricted multi-seat pricing available";
				}

				RibbonButton multiButton = allButtons.FirstOrDefault(b => b.Id == Strings.MultiButtonId);
				if (multiButton != null)
				{
					multiButton.IsVisible = true;
					multiButton.IsEnabled = enterprise;
					multiButton.ToolTip = enterprise
						? Strings.MultiButtonTooltip
						: "Mass Culvert Creation - optional paid add-on: 300 CHF, optional Enterprise plans for buyers with 10+ seats, optional Demo by appointment, restricted multi-seat pricing available";
				}
			}
			catch
			{
			}
	}
		/// <summary>
		/// Entry point the host calls when the assembly loads (Initialize) and unloads (Terminate).
		/// </summary>
		public class RibbonInitializer : IExtensionApplication
		{
			/// <summary>
			/// Static guard so that a second Initialize call doesn't subscribe the handlers twice.
			/// </summary>
			private static bool _isInitialized = false;

			public void Initialize()
			{
				if (_isInitialized) return;
				_isInitialized = true;
				// Trial seeding runs once, before the first tab build and gating pass.
				LicenseManager.SeedTrialForBuildConfig();

				Autodesk.AutoCAD.ApplicationServices.DocumentCollection docs =
					Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
				// Subscribe to required events
				docs.DocumentCreated += OnDocumentStateChanged;
				docs.DocumentDestroyed += OnDocumentStateChanged;
				docs.DocumentBecameCurrent += OnDocumentStateChanged;
				docs.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

				// Initial processing
				OnDocumentStateChanged();
			}

			/// <summary>
			/// Unsubscribes the same handlers Initialize added, then removes the tab.
			/// </summary>
			public void Terminate()
			{
				// Unsubscribe from event handlers
				Autodesk.AutoCAD.ApplicationServices.DocumentCollection docs =
					Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
				docs.DocumentCreated -= OnDocumentStateChanged;
				docs.DocumentDestroyed -= OnDocumentStateChanged;
				docs.DocumentBecameCurrent -= OnDocumentStateChanged;
				docs.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;

				// Remove Ribbon when plugin terminates
				RibbonManager.RemoveRibbon();
			}

			// Overload 1: For Acad.DocumentCollection.DocumentCreated (DocumentCollectionEventArgs)
			private void OnDocumentStateChanged(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
			{
				OnDocumentStateChanged();
			}

			// Overload 2: For Acad.DocumentCollection.DocumentDestroyed (DocumentDestroyedEventArgs)
			private void OnDocumentStateChanged(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e)
			{
				OnDocumentStateChanged();
			}

			// Overload 3: For generic events (EventArgs)
			private void OnDocumentStateChanged(object sender, System.EventArgs e)
			{
				// Any open culvert form is closed before the tab is refreshed.
				Execute.CloseGuiWindow();
				OnDocumentStateChanged();
			}
			// Overload 4: For Acad.DocumentCollection.DocumentToBeDestroyed
			private static void OnDocumentToBeDestroyed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
			{
				// Only closes the form while the drawing still exists; the tab is refreshed
				// afterwards by the DocumentDestroyed handler.
				Execute.CloseGuiWindow();
			}

			// Central method that the document state handlers call
			private static void OnDocumentStateChanged()
			{
				// Every document handler ends here. With an active drawing it builds the tab if
				// missing and reapplies gating; with none it removes the tab. Example: closing the
				// last drawing leaves MdiActiveDocument null, so the tab is removed, and opening a
				// drawing rebuilds it. Errors are swallowed.
				try
				{
					bool hasActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != null;

					RibbonControl ribbon = ComponentManager.Ribbon;
					if (ribbon == null) return;

					RibbonTab pluginTab = ribbon.Tabs.FirstOrDefault(tab => tab.Id == Strings.TabId);

					if (hasActiveDocument)
					{
						if (pluginTab == null)
						{
							// Create tab if none exists
							RibbonManager.CreateRibbonButton();
							RibbonManager.UpdateLicenseGatedControls();
						}
						else
						{
							RibbonManager.UpdateLicenseGatedControls();
						}
					}
					else
					{
						if (pluginTab != null)
						{
							// Remove tab if no document is open
							ribbon.Tabs.Remove(pluginTab);
						}
					}
				}
				catch
				{
				}
			}
		}

		private static partial class GdiNativeMethods
		{
			[System.Runtime.InteropServices.DllImport("gdi32.dll")]
			private static extern bool DeleteObject(nint hObject);
		}
	}
}
