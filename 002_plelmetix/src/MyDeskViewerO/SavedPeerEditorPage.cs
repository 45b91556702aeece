/*
 * A modal form for adding or editing one saved peer. The constructor builds the controls, and
 * OnAppearing fills them once from the server's groups and the edited peer. Save creates a new
 * category first when "Add category..." is picked, then calls AddPeerAsync or UpdatePeerAsync. The
 * outcome reaches EditAsync through _result: Save sets true, while Cancel and OnDisappearing set
 * false. Only the first TrySetResult counts, so the order of these calls decides the answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.Logging;

namespace pl.elmetix.MyDeskViewerO {
    internal sealed partial class SavedPeerEditorPage : Microsoft.Maui.Controls.ContentPage {
        /// <summary>
        /// Shared colours for the page text, the placeholders, the primary button and the input
        /// borders.
        /// </summary>
        static readonly Microsoft.Maui.Graphics.Color Ink = Microsoft.Maui.Graphics.Color.FromArgb("#1d2731");
        static readonly Microsoft.Maui.Graphics.Color Muted = Microsoft.Maui.Graphics.Color.FromArgb("#687482");
        static readonly Microsoft.Maui.Graphics.Color Green = Microsoft.Maui.Graphics.Color.FromArgb("#0F6F57");
        static readonly Microsoft.Maui.Graphics.Color BorderColor = Microsoft.Maui.Graphics.Color.FromArgb("#cfd3d6");

        /// <summary>
        /// A null value means add mode; otherwise its Id picks the peer that UpdatePeerAsync
        /// changes.
        /// </summary>
        readonly pl.elmetix.eViewCore.EViewApiPeerDto _editing;
        /// <summary>
        /// This completes once, and the first TrySetResult wins. Save sets true before it pops the
        /// page, so the false set later by OnDisappearing is ignored.
        /// </summary>
        readonly System.Threading.Tasks.TaskCompletionSource<bool> _result;
        readonly Microsoft.Maui.Controls.Entry _name;
        readonly Microsoft.Maui.Controls.Entry _machineId;
        readonly Microsoft.Maui.Controls.Entry _password;
        readonly Microsoft.Maui.Controls.Entry _description;
        readonly Microsoft.Maui.Controls.Picker _groups;
        readonly Microsoft.Maui.Controls.Entry _newGroup;
        readonly Microsoft.Maui.Controls.Button _save;
        readonly Microsoft.Maui.Controls.Button _cancel;
        /// <summary>
        /// This guard makes groups load only on the first appearance, so a later reappearance keeps
        /// the user's edits.
        /// </summary>
        bool _loaded;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so that a second Save click during a save returns
        /// at once.
        /// </summary>
        int _busy;
        /// <summary>
        /// A 0/1 flag for CancelAsync. It is never reset, so the page closes only once.
        /// </summary>
        int _closing;

        /// <summary>
        /// The constructor is private, so pages are built through EditAsync. Fields stay empty
        /// until OnAppearing. The password entry is never filled from the peer.
        /// </summary>
        SavedPeerEditorPage(pl.elmetix.eViewCore.EViewApiPeerDto peer) {
            _editing = peer;
            Title = peer == null ? "Add saved device" : "Edit saved device";
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#f5f6f7");
            _result = new System.Threading.Tasks.TaskCompletionSource<bool>();

            _name = EditorEntry("Device name");
            _machineId = EditorEntry("Machine ID");
            _password = EditorEntry("Device password");
            _password.IsPassword = true;
            _description = EditorEntry("Optional note");
            _groups = new Microsoft.Maui.Controls.Picker();
            // The picker's border is kept in a local so its height can be set before it is added.
            Border groupsBorder = InputBorder(_groups);
            groupsBorder.HeightRequest = 44;
            _newGroup = EditorEntry("New category");
            _save = Button(peer == null ? "Save device" : "Save changes");
            _save.Clicked += Save;
            _cancel = GhostButton("Cancel");
            _cancel.Clicked += Cancel;

            StackLayout content = new StackLayout();
            content.Padding = new Microsoft.Maui.Thickness(16, 20, 16, 24);
            content.Spacing = 10;
            Label title = new Label();
            title.Text = peer == null ? "Add saved device" : "Edit saved device";
            title.FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold;
            title.FontSize = 20;
            title.TextColor = Ink;
            content.Children.Add(title);
            content.Children.Add(InputBorder(_name));
            content.Children.Add(InputBorder(_machineId));
            content.Children.Add(InputBorder(_password));
            content.Children.Add(InputBorder(_description));
            content.Children.Add(LabelText("Category"));
            content.Children.Add(groupsBorder);
            content.Children.Add(InputBorder(_newGroup));
            content.Children.Add(_save);
            content.Children.Add(_cancel);
            Content = content;
        }

        /// <summary>
        /// This is async void, so its own try/catch must handle every failure. In add mode selected
        /// stays 0, which picks the first peer category or "Add category..." when there is none.
        /// </summary>
        protected override async void OnAppearing() {
            base.OnAppearing();
            if (_loaded)
                return;
            _loaded = true;
            try {
                pl.elmetix.eViewCore.api api = await EnrollmentContext.ApiCore();
                pl.elmetix.eViewCore.EViewApiGroupDto[] groups = await api.ListGroupsAsync();
                _groups.Items.Clear();
                int selected = 0;
                // Only peer categories are listed. The edited peer's group is matched ignoring
                // case; an unlisted one is added below, and with none, index 0 stays selected.
                foreach (pl.elmetix.eViewCore.EViewApiGroupDto group in groups.Where((pl.elmetix.eViewCore.EViewApiGroupDto item) => item.Kind == pl.elmetix.eViewCore.EViewGroupKind.Peers)) {
                    _groups.Items.Add(group.Name);
                    if (_editing != null && string.Equals(group.Name, _editing.GroupName, StringComparison.OrdinalIgnoreCase))
                        selected = _groups.Items.Count - 1;
                }

                // For example, with categories Home and Work and a peer group "work", selected is
                // 1 and nothing is added. The items are then Home, Work and Add category..., with
                // index 1 selected. With a peer group "Lab", the items are Home, Work, Lab and Add
                // category..., with Lab at index 2 selected.
                string selectedName = "";
                // When the peer's group is not among the listed names, it is added to the picker so
                // that it stays selected and Save keeps it.
                if (_editing != null && (_groups.Items.Count == 0 || !string.Equals(_groups.Items[selected], _editing.GroupName, StringComparison.OrdinalIgnoreCase)))
                    selectedName = _editing.GroupName;
                if (selectedName.Length > 0)
                    _groups.Items.Add(selectedName);
                // This sentinel is always the last item, and Save compares the selection against
                // this exact text.
                _groups.Items.Add("Add category...");
                _groups.SelectedIndex = selectedName.Length > 0 ? _groups.Items.IndexOf(selectedName) : selected;
                _name.Text = _editing == null ? "" : _editing.DisplayName;
                // The ID is shown in the FormatMachineId form, and Save sends the entry text as it
                // stands.
                _machineId.Text = _editing == null ? "" : ScreenPreview.FormatMachineId(_editing.MachineId);
                _description.Text = _editing == null ? "" : _editing.DescriptionText;
            } catch (Exception exception) {
                // Any failure in getting the client or listing groups shows an alert and leaves
                // the page open, partly filled.
                ShowMessage(exception.Message, true);
            }
        }

        protected override void OnDisappearing() {
            // This covers closing the page without Save or Cancel. After a save, _result already
            // holds true and this call does nothing.
            _result.TrySetResult(false);
            base.OnDisappearing();
        }

        async void Save(object sender, EventArgs e) {
            // Exchange returns the old value, so 1 means another save is still running.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;
            _save.IsEnabled = false;
            try {
                pl.elmetix.eViewCore.api api = await EnrollmentContext.ApiCore();
                string groupName = _groups.SelectedItem as string ?? "";
                // When the sentinel is picked, the category is created first from the trimmed
                // text, and the name the server returns is used.
                if (groupName == "Add category...") {
                    string requested = (_newGroup.Text ?? "").Trim();
                    if (requested.Length == 0) {
                        ShowMessage("Enter category name.", true);
                        // Returning inside try still runs finally, so the button is enabled again.
                        return;
                    }
                    pl.elmetix.eViewCore.EViewApiGroupDto group = await api.CreateGroupAsync(requested);
                    groupName = group.Name;
                }
                // UpdatePeerAsync also takes the password text, which is empty unless the user
                // typed one.
                if (_editing == null)
                    await api.AddPeerAsync(_name.Text ?? "", _machineId.Text ?? "", _password.Text ?? "", groupName, _description.Text ?? "");
                else
                    await api.UpdatePeerAsync(_editing.Id, _name.Text ?? "", _machineId.Text ?? "", groupName, _description.Text ?? "", _password.Text ?? "");
                // This is set before popping so that OnDisappearing cannot report false.
                _result.TrySetResult(true);
                await Navigation.PopModalAsync();
            } catch (Exception exception) {
                // On failure the page stays open with its input, and _result stays pending so the
                // user can retry.
                ShowMessage(exception.Message, true);
            } finally {
                // This runs on every path, including after a successful pop.
                _save.IsEnabled = true;
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// An async void handler for the button; CancelAsync does the work.
        /// </summary>
        async void Cancel(object sender, EventArgs e) {
            await CancelAsync();
        }

        /// <summary>
        /// DisplayAlert is not awaited, so this returns before the alert is dismissed.
        /// </summary>
        void ShowMessage(string text, bool error) {
            DisplayAlert(error ? "Error" : "Information", text, "OK");
        }

        /// <summary>Opens the editor as a modal page; true once it saved, false when closed without saving.</summary>
        internal static async Task<bool> EditAsync(INavigation navigation, pl.elmetix.eViewCore.EViewApiPeerDto peer) {
            // Pass a null peer to add and an existing one to edit.
            var page = new SavedPeerEditorPage(peer);
            await navigation.PushModalAsync(page);
            // This waits past the push until Save, Cancel or disappearance completes _result.
            return await page._result.Task;
        }

        async Task CancelAsync() {
            // A second tap while the page is closing does nothing.
            if (Interlocked.Exchange(ref _closing, 1) == 1)
                return;
            // The result is set before the pop, so the caller sees false even if the pop throws.
            _result.TrySetResult(false);
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// A white entry with the page's text and placeholder colours.
        /// </summary>
        Microsoft.Maui.Controls.Entry EditorEntry(string placeholder) {
            return new Microsoft.Maui.Controls.Entry { Placeholder = placeholder, TextColor = Ink, PlaceholderColor = Muted, BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
        }

        /// <summary>
        /// Wraps a control in a white box with a 1-unit border and 8 units of side padding.
        /// </summary>
        Border InputBorder(View content) {
            return new Border { Content = content, Stroke = BorderColor, StrokeThickness = 1, Padding = new Microsoft.Maui.Thickness(8, 0), BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
        }

        /// <summary>
        /// The filled green primary button.
        /// </summary>
        Microsoft.Maui.Controls.Button Button(string text) {
            return new Microsoft.Maui.Controls.Button { Text = text, BackgroundColor = Green, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold };
        }

        /// <summary>
        /// A transparent button with a border, for the secondary action.
        /// </summary>
        Microsoft.Maui.Controls.Button GhostButton(string text) {
            return new Microsoft.Maui.Controls.Button { Text = text, BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent, TextColor = Green, BorderColor = BorderColor, BorderWidth = 1 };
        }

        /// <summary>
        /// A muted caption shown above a control.
        /// </summary>
        Label LabelText(string text) {
            return new Label { Text = text, TextColor = Muted, FontSize = 14 };
        }
    }
}
