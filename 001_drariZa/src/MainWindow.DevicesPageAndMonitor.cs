/*
 * Supplies the main window's device page, the add page, the support tab's page switch and a set of
 * static helpers that turn admin-monitor JSON and errors into short text. The device page reads
 * the client token, loads the account's devices through the client API, saves the account and
 * access summary, and builds one card per device with extend, import and QR buttons. Each button
 * calls back into an async handler that gets a token, signing in first if there is none, calls the
 * API and then refreshes the page and the UI. The page switchers collapse the other pages, show
 * their own and close the popups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace drariZa
{
    public partial class MainWindow
    {
        /// <summary>
        /// Maps a failed monitor request to a user message. Only a ClientApiException with status
        /// 401, 403, 404 or 503 gets a specific text; any other code, and any other exception type,
        /// falls through to the generic message.
        /// </summary>
        private static string BuildAdminMonitorErrorText(Exception ex)
        {
            if (ex is ClientApiException apiError)
            {
                if (apiError.StatusCode == 401 || apiError.StatusCode == 403)
                    return "Монитор доступен только администратору.";
                if (apiError.StatusCode == 404)
                    return "Монитор временно недоступен: endpoint не найден на текущем API-хосте.";
                if (apiError.StatusCode == 503)
                    return "Монитор временно недоступен: backend не видит watchdog status.";
            }
            return "Монитор временно недоступен.";
        }

        /// <summary>
        /// Filters the monitor's checks object down to the entries shown to the user: names
        /// starting with "port." or containing "api", "vpn", "xray" or "resources", all
        /// case-insensitive. The match is on substrings, so a name like "rapid" also passes. A
        /// checks value that is not a JSON object yields an empty sequence instead of throwing.
        /// </summary>
        private static IEnumerable<JsonProperty> ImportantMonitorChecks(JsonElement checks)
        {
            if (checks.ValueKind != JsonValueKind.Object)
                return Array.Empty<JsonProperty>();

            return checks.EnumerateObject().Where(kv =>
                kv.Name.StartsWith("port.", StringComparison.OrdinalIgnoreCase)
                || kv.Name.Contains("api", StringComparison.OrdinalIgnoreCase)
                || kv.Name.Contains("vpn", StringComparison.OrdinalIgnoreCase)
                || kv.Name.Contains("xray", StringComparison.OrdinalIgnoreCase)
                || kv.Name.Contains("resources", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Picks a coloured dot for a status string; a null status counts as empty. Green needs an
        /// exact match, so "unhealthy" is not green and, having no warn, fail or error word, gets
        /// the white dot. The yellow test runs before the red one, so a status holding both "warn"
        /// and "error" is yellow.
        /// </summary>
        private static string FormatMonitorStatusIcon(string status)
        {
            var lower = (status ?? "").ToLowerInvariant();
            if (lower is "healthy" or "online" or "ok")
                return "🟢";
            if (lower.Contains("warn") || lower.Contains("degraded") || lower.Contains("unstable"))
                return "🟡";
            if (lower.Contains("offline") || lower.Contains("fail") || lower.Contains("error"))
                return "🔴";
            return "⚪";
        }

        /// <summary>
        /// Builds a one-line metrics summary in a fixed key order, skipping absent keys. For
        /// example cpu_percent 12.5 and ram_percent 40 give "metrics: CPU 12.5% · RAM 40%". When no
        /// metric survives, or the input is not an object, the result is an empty string.
        /// </summary>
        private static string FormatMonitorMetrics(JsonElement metrics)
        {
            if (metrics.ValueKind != JsonValueKind.Object)
                return "";

            var parts = new List<string>();
            AddMetric(parts, metrics, "cpu_percent", "CPU", "%");
            AddMetric(parts, metrics, "ram_percent", "RAM", "%");
            AddMetric(parts, metrics, "disk_percent", "disk", "%");
            AddMetric(parts, metrics, "online_users", "online", "");
            AddMetric(parts, metrics, "rx_bps", "rx", " bps");
            AddMetric(parts, metrics, "tx_bps", "tx", " bps");
            if (parts.Count != 0)
                return "metrics: " + string.Join(" · ", parts);
            return "";
        }

        private static void AddMetric(List<string> parts, JsonElement metrics, string key, string label, string suffix)
        {
            // A missing key adds nothing; a JSON null becomes the text "null" in JsonValueToText
            // and is rejected by the check below, so null metrics are dropped too.
            if (!metrics.TryGetProperty(key, out var value))
                return;

            var text = JsonValueToText(value);
            if (!string.IsNullOrWhiteSpace(text) && text != "null")
                parts.Add(label + " " + text + suffix);
        }

        /// <summary>
        /// Appends a "Backend foundation" block to the monitor text, one line per known section
        /// present. A blank line is added first as a separator, and nothing at all is added when
        /// the summary dictionary is empty.
        /// </summary>
        private static void AppendMonitorSummary(List<string> lines, Dictionary<string, JsonElement> summary)
        {
            if (summary.Count == 0)
                return;

            lines.Add("");
            lines.Add("Backend foundation:");
            AddSummaryObject(lines, summary, "db_counts", "DB");
            AddSummaryObject(lines, summary, "traffic_sync", "Traffic");
            AddSummaryObject(lines, summary, "routing", "Routing");
            AddSummaryObject(lines, summary, "safety", "Safety");
        }

        /// <summary>
        /// Renders one summary section as "Title: key=value · key=value". Only the first seven
        /// properties are taken and the joined line is cut to 220 characters. Unlike AddMetric, a
        /// null value is kept here as "key=null" because only whitespace text is skipped.
        /// </summary>
        private static void AddSummaryObject(List<string> lines, Dictionary<string, JsonElement> summary, string key, string title)
        {
            if (!summary.TryGetValue(key, out var section) || section.ValueKind != JsonValueKind.Object)
                return;

            var items = new List<string>();
            foreach (var property in section.EnumerateObject().Take(7))
            {
                var text = JsonValueToText(property.Value);
                if (!string.IsNullOrWhiteSpace(text))
                    items.Add(property.Name + "=" + text);
            }
            if (items.Count > 0)
                lines.Add(title + ": " + SafeSingleLine(string.Join(" · ", items), 220));
        }

        /// <summary>
        /// Converts any JSON value to display text. Numbers keep their raw JSON spelling, such as
        /// "12.50", and objects and arrays come back as their raw JSON squeezed to one line of at
        /// most 80 characters.
        /// </summary>
        private static string JsonValueToText(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString() ?? "";
                case JsonValueKind.Number:
                    return value.GetRawText();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                case JsonValueKind.Null:
                    return "null";
                default:
                    return SafeSingleLine(value.GetRawText(), 80);
            }
        }

        /// <summary>
        /// Collapses a string to one line: line breaks become spaces, runs of spaces shrink to one,
        /// and text longer than maxLength is cut so that the result including the ellipsis is
        /// exactly maxLength. With maxLength 5, "abcdefgh" becomes "abcd…". Math.Max keeps a zero
        /// or negative length from passing a negative count to Substring.
        /// </summary>
        private static string SafeSingleLine(string value, int maxLength)
        {
            var text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Repeated replacement is needed because one pass turns four spaces into two, not one.
            while (text.Contains("  "))
                text = text.Replace("  ", " ");
            if (text.Length > maxLength)
                return text.Substring(0, Math.Max(0, maxLength - 1)).TrimEnd() + "…";
            return text;
        }

        private void ChangeProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // The profile picker is a Pro feature and is only useful with at least one saved
            // profile, so both checks come before opening it.
            if (!EnsureProFeature()) return;
            if (_profiles.Count == 0)
            {
                AppDialog.Info(this, "Мой доступ", "Сначала подключите устройство из личного кабинета или вставьте VLESS вручную.");
                return;
            }
            // Syncs the quick list with the main profiles list so the popup opens on the current
            // selection.
            QuickProfilesList.SelectedItem = ProfilesList.SelectedItem;
            ProfilePopup.IsOpen = true;
        }

        private void HomeNavButton_Click(object sender, RoutedEventArgs e)
        {
            ShowHomePage();
            Activate();
        }

        private async void DevicesNavButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a client account the devices page has nothing to show, so the user is sent
            // back home instead.
            if (!await RequireClientAccountAsync("устройства и сроки доступа"))
            {
                ShowHomePage();
                return;
            }
            await ShowDevicesPageAsync();
        }

        private async void DevicesRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDevicesPageAsync();
        }

        private void RemoteAccessSetupButton_Click(object sender, RoutedEventArgs e)
        {
            new WindowsAccessSetupWindow(this).ShowDialog();
        }

        private void RemoteAccessConnectButton_Click(object sender, RoutedEventArgs e)
        {
            new WindowsAccessRdpConnectWindow(this).ShowDialog();
        }

        private async Task ShowDevicesPageAsync()
        {
            // When session-first billing is on, the devices page is not shown at all; the user
            // lands on the home page and gets the session plan chooser instead.
            if (WindowsConnectIpContract.SessionFirstBillingEnabled)
            {
                ShowHomePage();
                await ChooseVpnSessionPlanAsync();
                return;
            }

            // Each UI access is wrapped separately so one failing element does not stop the rest
            // of the page switch.
            try { UserMenuPopup.IsOpen = false; } catch { }
            SetActiveNav("devices");
            try { HomePage.Visibility = Visibility.Collapsed; } catch { }
            try { AccountPage.Visibility = Visibility.Collapsed; } catch { }
            try { ServicePage.Visibility = Visibility.Collapsed; } catch { }
            try { AddPage.Visibility = Visibility.Collapsed; } catch { }
            try { SupportPage.Visibility = Visibility.Collapsed; } catch { }
            try { DevicesPage.Visibility = Visibility.Visible; } catch { }
            ProfilePopup.IsOpen = false;
            DiagnosticsPopup.IsOpen = false;
            await RefreshDevicesPageAsync();
        }

        /// <summary>
        /// Reloads the device list into the page. It shows a sign-in card when there is no token,
        /// and otherwise fetches the devices, stores the returned user and access summary, and adds
        /// an info card for the empty case or one device card per device.
        /// </summary>
        private async Task RefreshDevicesPageAsync()
        {
            var token = CurrentClientToken();
            // Clearing before the request leaves the panel empty while loading, and on the
            // no-token path before the sign-in card is added.
            DevicesListPanel.Children.Clear();

            if (string.IsNullOrWhiteSpace(token))
            {
                DevicesStatusBlock.Text = "Войдите в аккаунт, чтобы увидеть устройства.";
                DevicesListPanel.Children.Add(MakeInfoCard("Вход не выполнен", "Нажмите ID или +, войдите в drariZa и вернитесь на эту вкладку."));
                return;
            }

            try
            {
                DevicesStatusBlock.Text = "Загружаю устройства...";
                StatusBlock.Text = "Загружаю устройства...";
                var devicesResponse = await _clientApi.DevicesAsync(token);
                // The devices response also carries the user, so the stored account is refreshed
                // on every page load.
                SaveClientAccount(token, devicesResponse.User);
                SaveDeviceAccessSummary(devicesResponse.Devices, true);
                // The await above lets other handlers run, so the panel is cleared again before it
                // is filled.
                DevicesListPanel.Children.Clear();

                if (devicesResponse.Devices.Count == 0)
                {
                    DevicesStatusBlock.Text = "Устройств пока нет";
                    DevicesListPanel.Children.Add(MakeInfoCard("Устройств пока нет", "Создайте устройство через вкладку + или личный кабинет."));
                    return;
                }

                DevicesStatusBlock.Text = "Найдено устройств: " + devicesResponse.Devices.Count;
                foreach (var device in devicesResponse.Devices)
                    DevicesListPanel.Children.Add(MakeDeviceCard(device, token));

                UpdateUi();
            }
            catch (Exception ex)
            {
                // When the session-expired handler takes the error, the page is left as it is and
                // no warning is shown.
                if (await HandleSessionExpiredAsync(ex)) return;
                DevicesStatusBlock.Text = "Ошибка загрузки устройств.";
                DevicesListPanel.Children.Add(MakeInfoCard("Ошибка", ex.Message));
                AppDialog.Warning(this, "Устройства", ex.Message);
            }
            finally
            {
                UpdateUi();
            }
        }

        /// <summary>
        /// Builds a plain rounded card with a bold title and a wrapping body, used for the sign-in,
        /// empty and error states.
        /// </summary>
        private Border MakeInfoCard(string title, string text)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(14, 29, 49)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(32, 59, 94)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Color.FromRgb(238, 247, 255)),
                FontSize = 16,
                FontWeight = FontWeights.Black
            });
            stack.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(174, 190, 210)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0)
            });
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Builds one device card: the cleaned-up title, a status line tinted green when the device
        /// is active, and a wrapping row of actions. The lambdas capture the device, so each button
        /// acts on the device it was built for, not on one picked later.
        /// </summary>
        private Border MakeDeviceCard(ClientDevice device, string token)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(14, 29, 49)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(32, 59, 94)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var stack = new StackPanel();

            var topPanel = new StackPanel();
            topPanel.Children.Add(new TextBlock
            {
                Text = BuildHomeDeviceTitle(device),
                Foreground = new SolidColorBrush(Color.FromRgb(238, 247, 255)),
                FontSize = 15,
                FontWeight = FontWeights.Black,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
            topPanel.Children.Add(new TextBlock
            {
                Text = DeviceStatusLine(device),
                Foreground = device.IsActive
                    ? new SolidColorBrush(Color.FromRgb(109, 255, 199))
                    : new SolidColorBrush(Color.FromRgb(174, 190, 210)),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 5, 0, 0)
            });
            stack.Children.Add(topPanel);

            var actions = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, -5)
            };
            actions.Children.Add(MakeDeviceActionButton("+1 день", async () => await ExtendDeviceFromPageAsync(device.Id, "day")));
            actions.Children.Add(MakeDeviceActionButton("+7 дней", async () => await ExtendDeviceFromPageAsync(device.Id, "week")));
            actions.Children.Add(MakeDeviceActionButton("+1 месяц", async () => await ExtendDeviceFromPageAsync(device.Id, "month")));
            actions.Children.Add(MakeDeviceActionButton("Загрузить", async () => await ImportDeviceFromPageAsync(device)));
            actions.Children.Add(MakeDeviceActionButton("QR-код", async () => await ShowDeviceQrFromPageAsync(device)));
            stack.Children.Add(actions);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Creates an action button whose style follows its text: labels starting with "+" get the
        /// primary style and the rest the soft style, and widths are fixed per label. The Click
        /// handler awaits the supplied action.
        /// </summary>
        private Button MakeDeviceActionButton(string text, Func<Task> action)
        {
            var button = new Button
            {
                Content = text,
                MinHeight = 31,
                MinWidth = text == "Загрузить" ? 88 : (text == "QR-код" ? 68 : 74),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Style = text.StartsWith("+") ? (Style)FindResource("PrimaryButton") : (Style)FindResource("SoftButton")
            };
            button.Click += async (_, _) => await action();
            return button;
        }

        /// <summary>
        /// A device counts as active on the home list when it is either marked active or already
        /// has a config available.
        /// </summary>
        private static bool IsHomeDeviceActive(ClientDevice device)
        {
            return device.IsActive || device.ConfigAvailable;
        }

        /// <summary>
        /// Home-list status text. The checks run in order, so an active device always shows its
        /// remaining time, and an inactive one with a config shows plain active access before the
        /// status string is looked at.
        /// </summary>
        private static string HomeDeviceStatusLine(ClientDevice device)
        {
            if (device.IsActive)
                return "Осталось " + FormatDeviceRemaining(device.RemainingSeconds, device.RemainingDays);
            if (device.ConfigAvailable)
                return "Доступ активен";

            var status = device.AccessStatus ?? "";
            if (status.Equals("failed", StringComparison.OrdinalIgnoreCase)
                || status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                || status.Equals("ended", StringComparison.OrdinalIgnoreCase))
                return "Доступ закончился";

            return "Требует активации";
        }

        /// <summary>
        /// Turns a raw device name into a short friendly title. It prefers DisplayName over
        /// DeviceName, maps this machine's name and phone-like names to fixed labels, strips the
        /// prefix of "web_u" names, cleans separators, replaces unreadable names, caps the length
        /// at 28 and rewrites an "RU" prefix as "Россия ·". The country flag is added last in every
        /// branch.
        /// </summary>
        private static string BuildHomeDeviceTitle(ClientDevice device)
        {
            string rawName = string.IsNullOrWhiteSpace(device.DisplayName) ? device.DeviceName : device.DisplayName;
            string name = string.IsNullOrWhiteSpace(rawName) ? "" : rawName.Trim();
            string lower = name.ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(Environment.MachineName)
                && lower.Equals(Environment.MachineName.ToLowerInvariant()))
                return WithDeviceFlag(device, "Этот компьютер");

            // The phone check is a plain substring test, so any name containing "phone", such as
            // "iPhone 15", also becomes the Android label.
            if (lower.Contains("android") || lower.Contains("pixel") || lower.Contains("samsung")
                || lower.Contains("xiaomi") || lower.Contains("redmi") || lower.Contains("phone"))
                return WithDeviceFlag(device, "Android-телефон");

            // Keeps only the part after the last underscore: "web_u_abc_MyLaptop" becomes
            // "MyLaptop". A trailing underscore leaves the name unchanged.
            if (lower.Contains("web_u"))
            {
                var marker = name.LastIndexOf('_');
                if (marker >= 0 && marker + 1 < name.Length)
                    name = name.Substring(marker + 1);
            }

            name = name.Replace("_", " ").Replace("-", " ").Trim();
            while (name.Contains("  "))
                name = name.Replace("  ", " ");

            if (string.IsNullOrWhiteSpace(name) || IsScaryDeviceName(name))
                name = "Устройство Windows";
            // The machine name is checked again because cleanup may have turned a name such as
            // "my-pc" into "my pc", which no longer matches "my-pc"; names that only matched after
            // cleanup still reach this check.
            if (!string.IsNullOrWhiteSpace(Environment.MachineName)
                && name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                name = "Этот компьютер";

            // The cut is at 28 characters before the "RU" rewrite below, so the final title can be
            // longer than 28.
            if (name.Length > 28)
                name = name.Substring(0, 28).Trim() + "…";

            // For example "RU_Moscow-1" has become "RU Moscow 1" here and is returned as "Россия ·
            // Moscow 1"; with an RU flag, WithDeviceFlag then leaves it as it is.
            if (name.StartsWith("RU ·", StringComparison.OrdinalIgnoreCase))
                name = "Россия · " + name.Substring(4).Trim();
            else if (name.StartsWith("RU ", StringComparison.OrdinalIgnoreCase))
                name = "Россия · " + name.Substring(3).Trim();

            return WithDeviceFlag(device, name);
        }
        /// <summary>
        /// Flags names that read as identifiers, not names: those mentioning web u, uuid, device id
        /// or vless, anything over 42 characters, or names over 12 characters with more digits than
        /// letters. "1234567890abc" (13 characters, 10 digits, 3 letters) is flagged, while the
        /// 12-character "123456789abc" is not.
        /// </summary>
        private static bool IsScaryDeviceName(string name)
        {
            var lower = name.ToLowerInvariant();
            int digits = name.Count(char.IsDigit);
            int letters = name.Count(char.IsLetter);
            return lower.Contains("web u") || lower.Contains("uuid") || lower.Contains("device id") || lower.Contains("vless")
                || name.Length > 42 || (digits > letters && name.Length > 12);
        }

        /// <summary>
        /// Prefixes the device's country flag as "flag · name". The checks skip the prefix when the
        /// name already starts with the flag, or, for RU, with an "RU" or "Россия" prefix, so a
        /// flag is never doubled. The "RU" code and the Russian flag emoji are both shown as
        /// "Россия".
        /// </summary>
        private static string WithDeviceFlag(ClientDevice device, string name)
        {
            var flag = string.IsNullOrWhiteSpace(device.CountryFlag) ? "" : device.CountryFlag.Trim();
            if (string.IsNullOrWhiteSpace(flag))
                return name;
            if (name.StartsWith(flag + " ", StringComparison.OrdinalIgnoreCase) || name.StartsWith(flag + " ·", StringComparison.OrdinalIgnoreCase))
                return name;
            if (flag.Equals("RU", StringComparison.OrdinalIgnoreCase) && (name.StartsWith("RU ", StringComparison.OrdinalIgnoreCase) || name.StartsWith("RU ·", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Россия ", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Россия ·", StringComparison.OrdinalIgnoreCase)))
                return name;
            string display = flag.Equals("RU", StringComparison.OrdinalIgnoreCase) || flag == "🇷🇺" ? "Россия" : flag;
            return display + " · " + name;
        }

        /// <summary>
        /// Status line for the device card. The order of the checks decides the text: active first,
        /// then config available, then a "failed" access status, with everything else shown as not
        /// activated.
        /// </summary>
        private static string DeviceStatusLine(ClientDevice device)
        {
            if (device.IsActive)
                return "Активно · осталось " + FormatDeviceRemaining(device.RemainingSeconds, device.RemainingDays);
            if (device.ConfigAvailable)
                return "Доступ есть, но устройство не активно";
            if ((device.AccessStatus ?? "").Equals("failed", StringComparison.OrdinalIgnoreCase))
                return "Доступ не найден";
            return "Не активировано";
        }

        /// <summary>
        /// Formats remaining time, preferring seconds and falling back to whole days when the
        /// seconds are zero or negative. 93784 s gives "1 д. 2 ч.", 3700 s gives "1 ч. 1 мин.", and
        /// 30 s gives "1 мин." because of the minimum of one. With seconds 0 and days 3 the result
        /// is "3 д.", and with both at zero or below it is "меньше суток".
        /// </summary>
        private static string FormatDeviceRemaining(int seconds, int days)
        {
            if (seconds <= 0)
            {
                if (days <= 0) return "меньше суток";
                return days + " д.";
            }

            int day = seconds / 86400;
            int hour = (seconds % 86400) / 3600;
            int minute = (seconds % 3600) / 60;
            if (day > 0) return day + " д. " + hour + " ч.";
            if (hour > 0) return hour + " ч. " + minute + " мин.";
            return Math.Max(1, minute) + " мин.";
        }

        /// <summary>
        /// Extends or activates a device for the given plan code. If there is no token it offers a
        /// sign-in first and quietly stops if there is still none. After a successful call it
        /// stores the returned user and device, saves settings, and reloads both the devices page
        /// and the home device list before showing the balance.
        /// </summary>
        private async Task ExtendDeviceFromPageAsync(int deviceId, string planCode)
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                token = CurrentClientToken();
            }
            if (string.IsNullOrWhiteSpace(token))
                return;

            try
            {
                StatusBlock.Text = "Продлеваю устройство...";
                var response = await _clientDeviceApi.ExtendDeviceAsync(token, deviceId, planCode);
                if (response.User != null)
                    SaveClientAccount(token, response.User);
                if (response.Device != null)
                    SaveDeviceAccessSummary(new[] { response.Device }, false);
                SaveSettings();
                UpdateUi();
                await RefreshDevicesPageAsync();
                await RefreshHomeDevicesFromApiAsync(false);
                // The balance is read from the settings after the account was saved above, so the
                // message shows the value stored by that step.
                AppDialog.Info(this, "Устройство продлено", "Доступ активирован или продлён.\n\nБаланс: " + _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽");
            }
            catch (Exception ex)
            {
                if (await HandleSessionExpiredAsync(ex)) return;
                AppDialog.Warning(this, "Продление устройства", ex.Message);
            }
            finally
            {
                UpdateUi();
            }
        }

        /// <summary>
        /// Fetches the device config and shows it as a QR code; it also imports the profile when a
        /// vless link is available. Devices without a config are stopped before any network call,
        /// and a response with no usable link raises an error that ends in a warning dialog.
        /// </summary>
        private async Task ShowDeviceQrFromPageAsync(ClientDevice device)
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                token = CurrentClientToken();
            }
            if (string.IsNullOrWhiteSpace(token))
                return;

            try
            {
                if (!device.ConfigAvailable)
                {
                    AppDialog.Info(this, "QR-код", "У этого устройства пока нет активного доступа. Сначала активируйте его на 1 день, 7 дней или 1 месяц.");
                    return;
                }

                StatusBlock.Text = "Получаю QR устройства...";
                OnLog("[state] DeviceConfigDownloadStarted device_id=" + device.Id);
                var response = await _clientApi.DeviceConfigAsync(token, device.Id);
                var profile = response.Profile;
                var qrPayload = profile?.QrPayload;
                // The QR text falls back from QrPayload to VlessUri to SubscriptionUrl, taking the
                // first one that is not blank.
                if (string.IsNullOrWhiteSpace(qrPayload))
                    qrPayload = profile?.VlessUri;
                if (string.IsNullOrWhiteSpace(qrPayload))
                    qrPayload = profile?.SubscriptionUrl;

                if (string.IsNullOrWhiteSpace(qrPayload))
                    throw new Exception("Сервер не вернул ссылку для QR-кода.");

                var vlessForImport = profile?.VlessUri;
                if (string.IsNullOrWhiteSpace(vlessForImport))
                    vlessForImport = profile?.QrPayload;
                if (!string.IsNullOrWhiteSpace(vlessForImport) && vlessForImport.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                {
                    var parser = new VlessLinkParser();
                    var importProfile = parser.Parse(vlessForImport);
                    if (importProfile != null)
                    {
                        if (!string.IsNullOrWhiteSpace(profile?.Name))
                            importProfile.Name = profile.Name;
                        // The device from the response is preferred, so the imported profile is
                        // tied to the server's current device data when it is returned.
                        ApplyImportedDeviceProfile(response.Device ?? device, importProfile, profile, SafeFingerprint(vlessForImport));
                    }
                }

                var title = profile?.Name;
                if (string.IsNullOrWhiteSpace(title))
                    title = device.UiTitle;

                var window = new DeviceQrWindow(title, qrPayload)
                {
                    Owner = this
                };
                window.ShowDialog();

                // The status is reset only after the QR dialog closes normally; errors leave the
                // progress text in place.
                StatusBlock.Text = "Готов";
            }
            catch (Exception ex)
            {
                AppDialog.Warning(this, "QR-код", ex.Message);
            }
            finally
            {
                UpdateUi();
            }
        }

        /// <summary>
        /// Imports the device's config into the app and switches to the home page on success.
        /// Sign-in and session-expiry handling follow the same pattern as the extend action.
        /// </summary>
        private async Task ImportDeviceFromPageAsync(ClientDevice device)
        {
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                await LoginClientAccountAsync();
                token = CurrentClientToken();
            }
            if (string.IsNullOrWhiteSpace(token))
                return;

            try
            {
                await ImportDeviceConfigAsync(token, device, true);
                ShowHomePage();
            }
            catch (Exception ex)
            {
                if (await HandleSessionExpiredAsync(ex)) return;
                AppDialog.Warning(this, "Загрузка устройства", ex.Message);
            }
            finally
            {
                UpdateUi();
            }
        }

        /// <summary>
        /// Shows the add page and sets the main button's label from the sign-in state. The label
        /// matches what AddPrimaryAccountButton_Click will do: register without a token, top up
        /// with one.
        /// </summary>
        private void ShowAddPage()
        {
            try { UserMenuPopup.IsOpen = false; } catch { }
            SetActiveNav("add");
            try { HomePage.Visibility = Visibility.Collapsed; } catch { }
            try { AccountPage.Visibility = Visibility.Collapsed; } catch { }
            try { ServicePage.Visibility = Visibility.Collapsed; } catch { }
            try { DevicesPage.Visibility = Visibility.Collapsed; } catch { }
            try { SupportPage.Visibility = Visibility.Collapsed; } catch { }
            try { AddPage.Visibility = Visibility.Visible; } catch { }
            ProfilePopup.IsOpen = false;
            DiagnosticsPopup.IsOpen = false;
            if (string.IsNullOrWhiteSpace(CurrentClientToken()))
            {
                try { AddPrimaryAccountButton.Content = "Создать аккаунт"; } catch { }
            }
            else
            {
                try { AddPrimaryAccountButton.Content = "Пополнить баланс"; } catch { }
            }
        }

        private void AddNavButton_Click(object sender, RoutedEventArgs e)
        {
            ShowAddPage();
        }

        private async void StartLoadDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // Without an account the user stays on the add page; otherwise the import runs from
            // the home page.
            if (!await RequireClientAccountAsync("загрузку доступа")) { ShowAddPage(); return; }
            ShowHomePage();
            await ImportDeviceFromApiAsync();
        }

        private async void AddPrimaryAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // The same token test as ShowAddPage, so the click always matches the button label;
            // the top-up opens with a fixed amount of 150.
            if (string.IsNullOrWhiteSpace(CurrentClientToken()))
                await RegisterClientAccountAsync();
            else
                await OpenPaymentInAppAsync(150m);
        }

        private async void OpenRegisterSiteButton_Click(object sender, RoutedEventArgs e)
        {
            await RegisterClientAccountAsync();
        }

        // === SUPPORT TAB ===

        private void ShowSupportPage(bool refresh)
        {
            // Same page-switch sequence as the other pages, ending with the support form filled
            // from settings and its mode updated.
            try { UserMenuPopup.IsOpen = false; } catch { }
            SetActiveNav("support");
            try { HomePage.Visibility = Visibility.Collapsed; } catch { }
            try { AccountPage.Visibility = Visibility.Collapsed; } catch { }
            try { AddPage.Visibility = Visibility.Collapsed; } catch { }
            try { DevicesPage.Visibility = Visibility.Collapsed; } catch { }
            try { ServicePage.Visibility = Visibility.Collapsed; } catch { }
            try { SupportPage.Visibility = Visibility.Visible; } catch { }
            ProfilePopup.IsOpen = false;
            DiagnosticsPopup.IsOpen = false;
            FillSupportProfileFromSettings();
            UpdateSupportProfileMode();
            // The refresh is started without awaiting, so the page appears at once and the handler
            // returns before the support data loads.
            if (refresh)
                _ = RefreshSupportAsync();
        }
    }
}
