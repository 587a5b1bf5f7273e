/*
 * Builds and drives the connection page: the address, token and device-ID fields, a local network
 * search, the run-at-startup checkbox and the save-and-test button. Any user edit of the address
 * raises connectionRevision and cancels the probe, so a probe that finishes later is ignored.
 * ProbeAsync is the periodic background check of the saved endpoint and drives the status dot.
 * SaveAndTestAsync runs inside RunAsync: it waits for a running monitor loop, saves the settings
 * and token, then sends a status command and may restart monitoring. SearchAsync keeps one
 * NetworkSearchSession between calls, so "continue" resumes it, and each device it finds becomes a
 * button that saves and tests that address.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinoVio.Core;
using MinoVio.Platforms.Windows;

namespace MinoVio.WinForms;

internal sealed partial class MainForm
{
    private void BuildConnection()
    {
        var page = Page("Connection");
        connectionCard = AddCard(page, 330);
        connectionCard.Controls.AddRange([addressLabel, addressEntry, searchStatus, searchResults, tokenLabel, tokenEntry, deviceLabel, deviceEntry, startup, connectionResult]);
        tokenEntry.Input.UseSystemPasswordChar = true;
        addressEntry.AccessibleName = "IP echipament EvnoNo";
        tokenEntry.AccessibleName = "Token API";
        deviceEntry.AccessibleName = "ID echipament";
        // BeginSearchAsync cancels a running search, so while one runs this button acts as the
        // stop button; UpdateSearch swaps its caption.
        searchButton = Button(connectionCard, "Caută EvnoNo în rețea", () => BeginSearchAsync(false));
        continueButton = Button(connectionCard, "Continuă căutarea", () => BeginSearchAsync(true));
        // Stays hidden until a finished search leaves addresses unchecked; UpdateSearch decides
        // its visibility.
        continueButton.Visible = false;
        saveConnection = Button(connectionCard, "Salvează și testează", SaveAndTestAsync, true);
        addressEntry.TextChanged += (_, _) =>
        {
            // SetAddress sets changingAddress, so only edits by the user reset the dot to
            // unverified and drop an in-flight probe.
            if (!changingAddress) { CancelProbe(); SetConnected(null); }
        };
        // If changing the Windows setting fails, the previous value is restored in Windows (best
        // effort), in the settings and on the checkbox. changingStartup stops the handler
        // re-entering.
        startup.CheckedChanged += (_, _) =>
        {
            if (changingStartup) return;
            var previous = settings.StartWithWindows;
            try
            {
                WindowsStartup.SetEnabled(startup.Checked);
                settings = settings with { StartWithWindows = startup.Checked };
                store.SaveSettings(settings);
                status.Text = startup.Checked ? "Pornirea automată a fost activată pentru utilizatorul curent." : "Pornirea automată a fost dezactivată.";
            }
            catch (Exception exception)
            {
                // If restoring the old Windows value fails too, that failure is swallowed so the
                // checkbox and the in-memory settings are still rolled back; the rolled-back
                // settings are not written to the store.
                try { WindowsStartup.SetEnabled(previous); } catch { }
                settings = settings with { StartWithWindows = previous };
                // Setting Checked raises CheckedChanged again; the flag makes that nested call
                // return at once.
                changingStartup = true;
                startup.Checked = previous;
                changingStartup = false;
                status.Text = $"Pornirea automată nu a putut fi modificată: {exception.Message}";
            }
        };
        // The first LayoutConnection call only does work because saveConnection was assigned
        // above; before that the guard returns early.
        connectionCard.Resize += (_, _) => LayoutConnection();
        LayoutConnection();
    }

    private void LayoutConnection()
    {
        // Setting connectionCard.Height at the end raises Resize, which calls back here; the flag
        // stops that recursion. A null saveConnection means the buttons do not exist yet.
        if (layingOutConnection || saveConnection is null) return;
        layingOutConnection = true;
        try
        {
            var width = connectionCard.ClientSize.Width;
            // Below 440 px each label goes on its own row above its field. At width 400: fieldLeft
            // 12, fieldWidth 376, and a label-plus-field pair takes 64 px of height instead of 40.
            var stack = width < 440;
            var fieldLeft = stack ? 12 : 128;
            // Keeps fields at least 100 px wide even when the card is narrower than the margins.
            var fieldWidth = Math.Max(100, width - fieldLeft - 12);
            var y = 12;
            void Field(Label label, Control field)
            {
                if (stack) { label.SetBounds(12, y, width - 24, 22); y += 24; }
                else label.SetBounds(12, y, 108, 32);
                field.SetBounds(fieldLeft, y, fieldWidth, 32);
                y += 40;
            }

            Field(addressLabel, addressEntry);
            var paired = continueButton!.Visible;
            // Search and continue share one row only when they fit. With fieldWidth 400 each
            // button is 196 px, and continue starts at fieldLeft + 204; with fieldWidth 300 they
            // stack.
            var side = paired && fieldWidth >= 350;
            searchButton.SetBounds(fieldLeft, y, side ? (fieldWidth - 8) / 2 : fieldWidth, 34);
            if (paired)
            {
                if (side) continueButton.SetBounds(fieldLeft + (fieldWidth + 8) / 2, y, (fieldWidth - 8) / 2, 34);
                else { y += 40; continueButton.SetBounds(fieldLeft, y, fieldWidth, 34); }
            }
            y += 40;
            // The status text is measured with word wrap at the field width, up to 200 px tall,
            // plus 4 px, and is never less than 24 px.
            var searchHeight = Math.Max(24, TextRenderer.MeasureText(searchStatus.Text, searchStatus.Font, new Size(fieldWidth, 200), TextFormatFlags.WordBreak).Height + 4);
            searchStatus.SetBounds(fieldLeft, y, fieldWidth, searchHeight);
            y += searchHeight + 4;
            // Each result button takes 40 px and the panel stops growing at 120 px (three
            // buttons); more results scroll. With no results the panel is hidden and adds no
            // spacing.
            var resultsHeight = searchResults.Controls.Count == 0 ? 0 : Math.Min(120, searchResults.Controls.Count * 40);
            searchResults.SetBounds(fieldLeft, y, fieldWidth, resultsHeight);
            searchResults.Visible = resultsHeight > 0;
            // Result buttons are kept 22 px narrower than the panel, with an 80 px minimum.
            foreach (Control child in searchResults.Controls) child.Width = Math.Max(80, fieldWidth - 22);
            if (resultsHeight > 0) y += resultsHeight + 8;
            Field(tokenLabel, tokenEntry);
            Field(deviceLabel, deviceEntry);
            saveConnection.SetBounds(fieldLeft, y, fieldWidth, 34);
            y += 42;
            startup.SetBounds(12, y, width - 24, 28);
            y += 32;
            var resultHeight = Math.Max(30, TextRenderer.MeasureText(connectionResult.Text, connectionResult.Font, new Size(width - 24, 200), TextFormatFlags.WordBreak).Height + 4);
            connectionResult.SetBounds(12, y, width - 24, resultHeight);
            // The card height follows its content. The Resize this raises is absorbed by
            // layingOutConnection.
            connectionCard.Height = y + resultHeight + 12;
        }
        finally { layingOutConnection = false; }
    }

    /// <summary>
    /// Stores the full endpoint as connectionTemplate but shows only its host in the box. It
    /// cancels any probe first; the caller decides what the dot shows.
    /// </summary>
    private void SetAddress(string endpoint)
    {
        CancelProbe();
        changingAddress = true;
        try
        {
            connectionTemplate = endpoint;
            addressEntry.Text = ConnectSettings.DisplayHost(endpoint);
        }
        finally { changingAddress = false; }
    }

    /// <summary>
    /// Rebuilds a full endpoint from what is typed plus connectionTemplate, so editing just the
    /// host keeps the rest of the saved endpoint.
    /// </summary>
    private Uri InputEndpoint() => ConnectSettings.EndpointForInput(addressEntry.Text, connectionTemplate);
    /// <summary>
    /// The endpoint actually in use, from the saved settings rather than from the text box.
    /// </summary>
    private Uri SavedEndpoint() => ConnectSettings.Endpoint(settings.Address);
    private void CancelProbe()
    {
        // Raising the revision makes any probe already awaiting a reply discard its result, even
        // if it is not cancelled in time.
        connectionRevision++;
        probeCancellation?.Cancel();
    }

    private void SetConnected(bool? connected)
    {
        dot.Connected = connected;
        dot.Invalidate();
        // null means unverified, true connected and false disconnected.
        var label = connected == true ? "Conectat" : connected == false ? "Deconectat" : "Conexiune neverificată";
        dot.AccessibleName = label + ". Verifică acum conexiunea.";
        tips.SetToolTip(dot, label + " · click pentru verificare");
        // The status bar is rewritten only while it shows the initial prompt or an earlier
        // connected/disconnected line, so error and progress messages are not overwritten.
        if (status.Text == "Configurează conexiunea pentru a începe." || status.Text.StartsWith("Conectat la EvnoNo · ", StringComparison.Ordinal) || status.Text.StartsWith("Deconectat de la EvnoNo · ", StringComparison.Ordinal))
            status.Text = connected.HasValue ? (connected.Value ? "Conectat la EvnoNo · " : "Deconectat de la EvnoNo · ") + SavedEndpoint().Host : "Configurează conexiunea pentru a începe.";
    }

    private async Task ProbeAsync()
    {
        // Probes are skipped before initialization, while another probe, a manual operation,
        // shutdown or a search is running, and while the window is hidden.
        if (!initialized || probing || busy || stopping || !Visible || searchCancellation is not null) return;
        if (string.IsNullOrWhiteSpace(settings.Address)) { SetConnected(null); return; }
        probing = true;
        var revision = connectionRevision;
        // A probe gives up after 4 seconds; the timeout lands in the OperationCanceledException
        // handler below as "disconnected".
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try
        {
            probeCancellation = cancellation;
            var endpoint = SavedEndpoint();
            // If the box holds an unsaved address, the dot shows unverified rather than the state
            // of an endpoint the user is about to replace.
            if (InputEndpoint() != endpoint) { SetConnected(null); return; }
            var reply = await service.CheckConnectionWhenIdleAsync(endpoint, settings.DeviceId, apiToken, cancellation.Token);
            // The dot changes only when a reply arrived and no CancelProbe ran meanwhile. A null
            // reply leaves the dot as it was.
            if (reply is not null && revision == connectionRevision && !cancellation.IsCancellationRequested)
                SetConnected(reply.ReceiptStatus);
        }
        catch (OperationCanceledException) { if (revision == connectionRevision && !busy && !stopping) SetConnected(false); }
        catch (Exception exception) when (exception is HttpRequestException or ArgumentException or InvalidDataException or System.Text.Json.JsonException)
        {
            if (revision == connectionRevision) SetConnected(false);
        }
        finally
        {
            // Cleared before the using block disposes the source, so CancelProbe never touches a
            // disposed source.
            probeCancellation = null;
            probing = false;
        }
    }

    private Task SaveAndTestAsync() => RunAsync(async () =>
    {
        var endpoint = InputEndpoint();
        // NumberStyles.None accepts only plain digits: "7" passes, while " 7", "+7" or "-1" fail
        // with the message that the ID must be positive or 0.
        if (!int.TryParse(deviceEntry.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var deviceId) || deviceId < 0) throw new ArgumentException("ID-ul echipamentului trebuie să fie pozitiv sau 0.");
        // ReadFolders also checks the folder fields, so invalid folders abort the save before
        // anything is written.
        var changed = ReadFolders() with { Address = endpoint.AbsoluteUri, DeviceId = deviceId };
        var token = tokenEntry.Text.Trim();
        var monitor = monitorTask;
        // A running monitor loop holds the old endpoint. It is cancelled and awaited so that no
        // file is sent to the old address after the switch; monitorRequested stays set, so the
        // loop is restarted below after a successful test.
        if (monitor is not null)
        {
            status.Text = "Se așteaptă operațiunea curentă înainte de schimbarea IP-ului…";
            monitorCancellation?.Cancel();
            await monitor;
        }
        // The token and settings are saved before the test, so a failed test still keeps the new
        // values.
        tokens.Save(token);
        store.SaveSettings(changed);
        settings = changed;
        apiToken = token;
        SetAddress(endpoint.AbsoluteUri);
        SetConnected(null);
        // The connection test is a single STATUS^ command aimed at the entered device ID.
        var result = await service.ExecuteAsync(endpoint, FiscalCommands.Target(["STATUS^"], deviceId), "Test conexiune", apiToken);
        connectionResult.Text = Describe(result);
        LayoutConnection();
        SetConnected(result.Outcome == Outcome.Accepted);
        status.Text = result.Outcome == Outcome.Accepted ? $"Conectat la EvnoNo · {endpoint.Host}" : Describe(result);
        // Monitoring restarts without a confirmation prompt, and only when the test was accepted
        // and monitoring is still requested.
        if (result.Outcome == Outcome.Accepted && monitorRequested) await StartMonitorAsync(false);
    });

    private Task BeginSearchAsync(bool continuing)
    {
        // A second call during a search only requests cancellation; SearchAsync's finally then
        // resets the buttons.
        if (searchCancellation is not null) { searchCancellation.Cancel(); return Task.CompletedTask; }
        if (busy || stopping) return Task.CompletedTask;
        // searchTask is kept so StopAsync and the result buttons can await the search finishing.
        searchTask = SearchAsync(continuing);
        return searchTask;
    }

    private async Task SearchAsync(bool continuing)
    {
        // Stops any probe so it does not compete with the scan for the network.
        CancelProbe();
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        try
        {
            Uri endpoint;
            try
            {
                endpoint = string.IsNullOrWhiteSpace(addressEntry.Text) ? ConnectSettings.Endpoint("127.0.0.1") : InputEndpoint();
                // The session is reused only when continuing with the same scheme, port and path.
                // After a port change, for example, "continue" starts a fresh scan and the old
                // result buttons are removed.
                if (!continuing || networkSearch is null || networkSearch.Template.Scheme != endpoint.Scheme || networkSearch.Template.Port != endpoint.Port || networkSearch.Template.AbsolutePath != endpoint.AbsolutePath)
                {
                    networkSearch = new NetworkDiscovery(new FiscalApiClient(http)).CreateSession(endpoint);
                    var oldResults = searchResults.Controls.Cast<Control>().ToArray();
                    searchResults.Controls.Clear();
                    // Controls.Clear detaches the buttons without disposing them, so they are
                    // disposed here.
                    foreach (var oldResult in oldResults) oldResult.Dispose();
                }
                UpdateSearch();
                if (networkSearch.Total == 0)
                {
                    searchStatus.Text = "Nu există o conexiune IPv4 privată activă. Verifică rețeaua Wi-Fi sau Ethernet.";
                    return;
                }
                // Progress posts reports on the UI thread. The identity check drops reports that
                // arrive after this search has ended or been replaced.
                var progress = new Progress<DiscoveryProgress>(progress =>
                {
                    if (searchCancellation == cancellation)
                    {
                        searchStatus.Text = $"Adrese verificate: {progress.Checked}/{progress.Total}. Căutare în curs…";
                        LayoutConnection();
                    }
                });
                // Each call returns the next device found, or null once every address has been
                // checked.
                var server = await networkSearch.FindNextAsync(progress, cancellation.Token);
                if (server is null)
                {
                    searchStatus.Text = "Căutare încheiată. Nu am găsit alte dispozitive EvnoNo. Verifică serverul API, portul și rețeaua.";
                    return;
                }
                var button = new AppButton { Text = server.IpAddress, Height = 34, Margin = new Padding(0, 0, 0, 6) };
                // RunAsync refuses to run while searchCancellation is set, so the handler cancels
                // the search and awaits it before SaveAndTestAsync; without the await the save
                // would be silently skipped.
                button.Click += async (_, _) =>
                {
                    if (busy || stopping) return;
                    var running = searchTask;
                    searchCancellation?.Cancel();
                    if (running is not null) await running;
                    SetAddress(server.Address);
                    SetConnected(null);
                    await SaveAndTestAsync();
                };
                searchResults.Controls.Add(button);
                searchStatus.Text = networkSearch.HasRemaining ? "EvnoNo găsit. Selectează IP-ul sau continuă căutarea." : "EvnoNo găsit. Toate adresele au fost verificate.";
            }
            catch (OperationCanceledException) { searchStatus.Text = "Căutare oprită."; }
            catch (Exception exception) { searchStatus.Text = $"Căutarea nu a reușit: {exception.Message}"; }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the search button always gets
            // its normal caption back.
            searchCancellation = null;
            UpdateSearch();
        }
    }

    private void UpdateSearch()
    {
        searchButton.Text = searchCancellation is null ? "Caută EvnoNo în rețea" : "Oprește căutarea";
        // Continue is offered only when no search runs and the session still has unchecked
        // addresses.
        continueButton!.Visible = searchCancellation is null && networkSearch?.HasRemaining == true;
        LayoutConnection();
    }
}
