/*
 * Builds a modal service-request form in code and sends it through a cloud client. Show creates
 * every control and wires handlers that share local state: a one-element array holding the chosen
 * service kind, the list of picked images, and one error line that every failure path writes to.
 * Sending first posts the text message. Only if that succeeds does it upload each image as a
 * separate call, and then ShowSent replaces the card's content with a confirmation. The other
 * helpers build styled labels, fields and buttons, most of them by parsing inline control
 * templates; if a parse fails, the error is swallowed and the default look stays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalvaLia.Core;

namespace Tortabex
{
    /// <summary>
    /// Holds no mutable static state, only read-only brushes and service kinds, so each call to
    /// Show builds a fresh, independent window.
    /// </summary>
    public static class ServicesRequestWindow
    {
        /// <summary>
        /// Each brush is created and frozen once, during static initialisation, and then shared by
        /// every dialog this class opens.
        /// </summary>
        private static readonly Brush AiNavy = Frozen("#00134C");
        private static readonly Brush AiMuted = Frozen("#5C6B93");
        private static readonly Brush AiLine = Frozen("#DFE6F4");
        private static readonly Brush AiSurface = Frozen("#FFFFFF");
        private static readonly Brush AiCanvas = Frozen("#F4F7FD");
        private static readonly Brush AiAccent = Frozen("#CF305D");
        /// <summary>
        /// Opened by the underlined link in the button row, as an alternative to filling in the
        /// form.
        /// </summary>
        private const string ServicesUrl = "https://vendor.example/#services";
        /// <summary>
        /// Caps the attachment list. The picker handler stops adding once the count reaches this
        /// value, and the remove handler re-enables the attach button when the count drops below
        /// it.
        /// </summary>
        private const int MaxAttachments = 3;

        /// <summary>
        /// Parses a "#RRGGBB" string with ColorConverter, so a malformed string would throw while
        /// the static fields are being initialised. Freezing makes the brush read-only, so one
        /// instance can be shared by many controls.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        // Servicios que se pueden solicitar desde el panel.
        private static readonly ServiceKind[] ServiceKinds = new[]
        {
            new ServiceKind
            {
                Key = "html",
                Tab = "Crear HTML",
                Title = "Crear HTML",
                Body = "Te entregamos un HTML guardado en Drive, listo para abrirlo en cualquier ordenador.",
                Points = new[] { "El HTML va guardado en la ruta de Drive que elijas", "Lo envías desde tu Revit, sin mensajes sueltos ni cadena de correos", "Con vistas y detalles que te servirán como base técnica" },
                Hint = "Con esto tenemos la base para que el equipo sepa qué quieres.",
            },
            new ServiceKind
            {
                Key = "work",
                Tab = "Quiero que me hagáis un trabajo",
                Title = "Que me hagáis un trabajo",
                Body = "Cuéntanos el objetivo y te orientamos hacia la gestión y servicio encaixados que más se ajusten.",
                Points = new[] { "Dinos qué necesitas entregar y desde dónde trabajáis", "Te orientamos hacia la gestión y servicio que mejor encajen", "No vendemos a ciegas: primero entendemos el encaje" },
                Hint = "Describe el reto, sin centrarte en el plugin.",
            },
        };

        // Formulario de petición: caja navy, tipo de petición, descripción y envío.
        public static void Show()
        {
            var settings = Settings.Load();
            // If settings is null, IsNullOrWhiteSpace(null) is true, so the first branch runs and
            // settings?.SupportTicketEmail yields null, which later becomes an empty field.
            // Otherwise the cloud e-mail is used, and the support-ticket e-mail is the fallback
            // only when the cloud e-mail is blank.
            string initialEmail = string.IsNullOrWhiteSpace(settings?.CloudEmail) ? settings?.SupportTicketEmail : settings.CloudEmail;

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(new TextBlock
            {
                Text = "Solicitar servicios",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = AiNavy,
                Margin = new Thickness(0, 0, 0, 14),
            });


            // Selector de servicios (petición concreta): dos opciones en un
            // control segmentado, siempre visibles, cada una con su descripción.
            var serviceGrid = new Grid();
            // ClipToBounds stops the segment templates from drawing outside this 32 px-high
            // rounded frame.
            var serviceBorder = new Border
            {
                BorderBrush = AiNavy,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Height = 32,
                Background = AiSurface,
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 12),
                Child = serviceGrid,
            };
            var radios = new List<RadioButton>();
            // Bloque que muestra lo que recibe de verdad el servicio elegido.
            var explain = new StackPanel { Orientation = Orientation.Vertical };
            // MinHeight keeps the box at least 150 px tall, so switching to a kind with shorter
            // text does not make the window jump as much.
            var explainBorder = new Border
            {
                Background = AiCanvas,
                BorderBrush = AiLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 14),
                MinHeight = 150,
                Child = explain,
            };

            // Servicio activo: se actualiza al elegir un botón y lo lee el envío.
            var selected = new[] { ServiceKinds[0] };
            // Declared as null here because the lambda below has to capture it before its
            // TextBlock is created further down. The null check inside the lambda covers any call
            // made before that assignment.
            TextBlock workHint = null;
            // Records the given kind as the selected one and rebuilds the explanation block for
            // it. Clearing the children first means repeated calls never stack old rows. The order
            // is the title, then the body, then one row per point.
            Action<ServiceKind> paintExplain = kind =>
            {
                selected[0] = kind;
                explain.Children.Clear();
                explain.Children.Add(new TextBlock
                {
                    Text = kind.Title,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = AiNavy,
                    Margin = new Thickness(0, 0, 0, 5),
                });
                explain.Children.Add(new TextBlock
                {
                    Text = kind.Body,
                    FontSize = 11.5,
                    Foreground = AiMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8),
                });
                // Points must not be null. Both defined kinds have three entries, so three bullet
                // rows are drawn, each a bullet glyph followed by wrapping text.
                foreach (var point in kind.Points)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
                    row.Children.Add(new TextBlock
                    {
                        Text = "•",
                        FontSize = 12,
                        Foreground = AiAccent,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 0, 7, 0),
                    });
                    row.Children.Add(new TextBlock
                    {
                        Text = point,
                        FontSize = 11.5,
                        Foreground = AiNavy,
                        TextWrapping = TextWrapping.Wrap,
                    });
                    explain.Children.Add(row);
                }
                // The hint sits under the brief box, outside the explanation block, so it is
                // updated here separately from the rebuilt rows.
                if (workHint != null) workHint.Text = kind.Hint;
            };

            // Adds one star column and one radio button per service kind. Star columns share the
            // width equally, so with two kinds each segment takes half the bar.
            for (int i = 0; i < ServiceKinds.Length; i++)
            {
                serviceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var kind = ServiceKinds[i];
                // Only the first segment starts checked. IsChecked is set in the initialiser,
                // before the Checked handler is attached, so no event fires for it. That is why
                // paintExplain is called explicitly once the hint TextBlock exists.
                bool first = i == 0;
                var rb = new RadioButton
                {
                    Content = kind.Tab,
                    Tag = kind,
                    GroupName = "pixy-service-kind",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    IsChecked = first,
                };
                // The first segment gets left-rounded corners (8,0,0,8) and every later segment
                // gets right-rounded corners (0,8,8,0).
                ApplySegmentStyle(rb, first ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(0, 8, 8, 0));
                var captured = kind;
                // Checked fires when the user picks a segment. The shared GroupName makes the
                // segments mutually exclusive, so picking one unchecks the other.
                rb.Checked += (s, ev) => paintExplain(captured);
                radios.Add(rb);
                Grid.SetColumn(rb, i);
                serviceGrid.Children.Add(rb);
            }

            stack.Children.Add(serviceBorder);
            stack.Children.Add(explainBorder);
            stack.Children.Add(new TextBlock
            {
                Text = "Cuéntanos el objetivo del trabajo (sobre el trabajo y lo que quieres entregar). Lo usaremos como contexto para orientarte.",
                FontSize = 11,
                Foreground = AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 14),
            });

            // Datos de contacto: nombre y correo precargado.
            var dataGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Two star columns split the contact row evenly, and the 6 px inner margin on each
            // stack leaves a 12 px gap between them.
            dataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var nameStack = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            nameStack.Children.Add(Label("Nombre y apellido"));
            var nameBox = Field("");
            nameStack.Children.Add(nameBox);
            Grid.SetColumn(nameStack, 0);
            dataGrid.Children.Add(nameStack);
            var emailStack = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            emailStack.Children.Add(Label("Correo"));
            // Pre-filled with the e-mail resolved from settings, or empty when none was found. The
            // Loaded handler uses this to decide where focus starts.
            var emailBox = Field(initialEmail ?? "");
            emailStack.Children.Add(emailBox);
            Grid.SetColumn(emailStack, 1);
            dataGrid.Children.Add(emailStack);
            stack.Children.Add(dataGrid);

            stack.Children.Add(Label("Cuéntanos el objetivo del trabajo que necesitas hacer"));
            var briefBox = new TextBox
            {
                Height = 110,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Applies the rounded multiline template defined below, which also lets Enter insert
            // line breaks.
            StyleMultilineRounded(briefBox);
            stack.Children.Add(briefBox);
            // Assigning workHint inside this Add call is what lets paintExplain fill the hint. The
            // initial paintExplain(ServiceKinds[0]) runs after this line, so the hint is never
            // left empty.
            stack.Children.Add(workHint = new TextBlock
            {
                FontSize = 10.5,
                Foreground = AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 12),
            });

            // Capturas adjuntas: chips con X.
            var attachments = new List<Attachment>();
            var attachBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var attachButton = QuietButton("Adjuntar capturas ▾", height: 30);
            attachButton.MinWidth = 120;
            attachBar.Children.Add(attachButton);
            // The count comes from the constant, but the 5 MB figure is a literal that must match
            // the byte check in the picker handler.
            attachBar.Children.Add(new TextBlock
            {
                Text = "  Hasta " + MaxAttachments + " capturas, 5 MB cada una",
                FontSize = 10.5,
                Foreground = AiMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            });
            stack.Children.Add(attachBar);

            var chipPanel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            stack.Children.Add(chipPanel);
            // Local function that rebuilds every chip from the attachments list. Callers run it
            // after any change instead of patching single chips, and each chip's remove handler
            // calls it again.
            void RenderChips()
            {
                chipPanel.Children.Clear();
                foreach (var att in attachments)
                {
                    // Pins this attachment for the chip's remove handler, which removes it by
                    // reference.
                    var captured = att;
                    var chip = new StackPanel { Orientation = Orientation.Horizontal };
                    chip.Children.Add(new TextBlock
                    {
                        Text = captured.Name,
                        FontSize = 11,
                        Foreground = AiNavy,
                        VerticalAlignment = VerticalAlignment.Center,
                        MaxWidth = 170,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    var remove = new TextBlock
                    {
                        Text = "   ×",
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = AiMuted,
                        Margin = new Thickness(8, 0, 0, 0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "Quitar",
                    };
                    // Removes exactly this attachment, redraws the chips, and re-enables the
                    // attach button once the count is below the limit.
                    remove.MouseLeftButtonUp += (s, ev) =>
                    {
                        attachments.Remove(captured);
                        RenderChips();
                        attachButton.IsEnabled = attachments.Count < MaxAttachments;
                    };
                    chip.Children.Add(remove);
                    var chipBorder = new Border
                    {
                        Background = AiCanvas,
                        BorderBrush = AiLine,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 3, 8, 3),
                        Margin = new Thickness(0, 0, 6, 6),
                        Child = chip,
                    };
                    chipPanel.Children.Add(chipBorder);
                }
            }
            // Pinta el bloque del servicio elegido por defecto.
            paintExplain(ServiceKinds[0]);

            // Error discreto + botones con el mismo lenguaje que el resto del panel.
            var errorText = new TextBlock
            {
                FontSize = 11.5,
                Foreground = AiAccent,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 8),
            };
            // One error line is shared by the picker and the send handler. Fail overwrites its
            // text, so only the most recent message is shown.
            stack.Children.Add(errorText);

            // The star first column takes the spare width, keeping the link on the left and
            // pushing the two auto-sized buttons to the right edge.
            var buttonRow = new Grid();
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Atajo de la app web, como apoyo para peticiones que aún no están aquí.
            var webLink = new TextBlock
            {
                Text = "Prefieres la web",
                FontSize = 11.5,
                Foreground = AiNavy,
                TextDecorations = TextDecorations.Underline,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // OpenUrl swallows any launch error, so clicking the link never throws into the
            // dialog.
            webLink.MouseLeftButtonUp += (_, __) => OpenUrl(ServicesUrl);
            Grid.SetColumn(webLink, 0);
            buttonRow.Children.Add(webLink);

            var cancel = PixyStyles.CreateStyledButton("Cancelar", true, 34, 12.5);
            cancel.MinWidth = 90;
            cancel.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(cancel, 1);
            buttonRow.Children.Add(cancel);
            var send = PixyStyles.CreateStyledButton("Enviar al equipo", false, 34, 12.5);
            send.MinWidth = 140;
            Grid.SetColumn(send, 2);
            buttonRow.Children.Add(send);

            stack.Children.Add(buttonRow);

            var card = new Border
            {
                Background = AiSurface,
                BorderBrush = AiLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20),
                Margin = new Thickness(16),
                Child = stack,
            };

            // SizeToContent.Height lets the window grow and shrink with the chips, the error line
            // and the confirmation view, while the width stays fixed at 520.
            var dialog = new Window
            {
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = AiCanvas,
                Content = card,
                ShowInTaskbar = false,
            };
            PixyWindowChrome.Apply(dialog, "Solicitar servicios", false, false, false, true, true);

            // Closing the window ends the modal ShowDialog call at the end of Show.
            cancel.Click += (_, __) => dialog.Close();

            attachButton.Click += (_, __) =>
            {
                // Hides any earlier error so that only problems from this pick are shown.
                errorText.Visibility = Visibility.Collapsed;
                var dialogPicker = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Adjuntar capturas (solo imágenes)",
                    Filter = "Imágenes|*.jpg;*.jpeg;*.png",
                    Multiselect = true,
                };
                // ShowDialog returns bool?. Cancelling gives false and leaves the list untouched.
                if (dialogPicker.ShowDialog() != true) return;
                foreach (var path in dialogPicker.FileNames)
                {
                    // Checked before each file is read. With two files already attached and three
                    // picked, the first is read and added (count 3), then the second hits 3 >= 3,
                    // shows the limit message, and the loop stops.
                    if (attachments.Count >= MaxAttachments)
                    {
                        Fail(errorText, "Solo puedes adjuntar hasta " + MaxAttachments + " capturas.");
                        break;
                    }
                    byte[] data;
                    // A read failure reports that file's error and moves on to the next file.
                    try { data = File.ReadAllBytes(path); }
                    catch (Exception ex) { Fail(errorText, "No se pudo leer el archivo: " + ex.Message); continue; }
                    // 5 * 1024 * 1024 = 5,242,880 bytes. A file of exactly that size is accepted;
                    // one byte more is reported and skipped.
                    if (data.Length > 5 * 1024 * 1024)
                    {
                        Fail(errorText, Path.GetFileName(path) + " supera los 5 MB.");
                        continue;
                    }
                    // The MIME type comes from the extension: ".png" in any letter case gives
                    // image/png, and anything else gives image/jpeg, which covers the picker's
                    // jpg/jpeg/png filter.
                    attachments.Add(new Attachment
                    {
                        Name = Path.GetFileName(path),
                        Bytes = data,
                        Mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
                    });
                }
                // Redraws once after the whole batch, and disables the button as soon as the limit
                // is reached.
                RenderChips();
                attachButton.IsEnabled = attachments.Count < MaxAttachments;
            };

            // An async void event handler; exceptions from the awaited calls are caught inside it,
            // below.
            send.Click += async (_, __) =>
            {
                errorText.Visibility = Visibility.Collapsed;
                // The name is optional. Only the e-mail and the brief are checked, e-mail first,
                // so a form missing both reports the e-mail and focuses that box.
                string userName = nameBox.Text.Trim();
                string userEmail = emailBox.Text.Trim();
                string brief = briefBox.Text.Trim();
                // Requires a non-empty value that contains '@'; nothing else about the address is
                // checked here.
                if (userEmail.Length == 0 || !userEmail.Contains('@'))
                {
                    Fail(errorText, "Indícanos un correo para que podamos responderte.");
                    emailBox.Focus();
                    return;
                }
                if (brief.Length == 0)
                {
                    Fail(errorText, "Cuéntanos el objetivo del trabajo para poder ayudarte.");
                    briefBox.Focus();
                    return;
                }
                // Reads the kind stored by the last paintExplain call, whether from the initial
                // paint or a segment click.
                var kind = selected[0];
                string message = "Necesito que me hagáis un trabajo de: " + kind.Title + "\n\nTrabajo que busco:\n" + brief;
                // The subject joins the kind's Key (for example "html" or "work") and the current
                // major version number, separated by middle dots.
                string subject = "Petición de servicio · " + kind.Key + " · Revit " + PetCompanion.Core.RevitCompat.CurrentMajor;
                // Disabling the button and changing its caption stops a second click while the
                // request is awaited. The finally block restores both, whatever the outcome.
                send.IsEnabled = false;
                var savedContent = send.Content;
                send.Content = "Enviando…";
                try
                {
                    // Settings are read again at send time rather than reusing the copy loaded
                    // when the form opened. The message call returns a success flag and optional
                    // text. On failure that text, or a generic retry message when it is null, is
                    // shown and no images are sent.
                    var sendSettings = Settings.Load();
                    (bool ok, string? message) result = await PixyCloudAuth.SubmitSupportMessageAsync(userName, userEmail, message, subject, sendSettings);
                    if (!result.ok)
                    {
                        Fail(errorText, result.message ?? "No se ha podido enviar la petición. Inténtalo de nuevo en un minuto.");
                        return;
                    }
                    // Las capturas van como siguiente paso si ya existe la petición.
                    var failedUploads = new List<string>();
                    // ToArray takes a snapshot, so removing a chip while an upload is awaited
                    // cannot break this enumeration. Each upload is independent: a false result or
                    // an exception only records the file name, and the loop goes on.
                    foreach (var att in attachments.ToArray())
                    {
                        try
                        {
                            (bool ok, string? error) up = await PixyCloudAuth.SubmitSupportTicketAsync(att.Bytes, userName, userEmail, att.Name, att.Mime, sendSettings);
                            if (!up.ok) failedUploads.Add(att.Name);
                        }
                        catch { failedUploads.Add(att.Name); }
                    }
                    // Reached only after the message was accepted, even if some uploads failed;
                    // those names are passed on so the confirmation can list them.
                    ShowSent(dialog, card, userEmail, failedUploads);
                }
                catch (Exception ex)
                {
                    // Catches exceptions from the message call or from ShowSent. The form stays
                    // open with the error shown, so the user can try again.
                    Fail(errorText, "No se ha podido enviar: " + ex.Message);
                }
                finally
                {
                    // After a success the card already shows the confirmation, so restoring the
                    // button only has a visible effect on the failure paths.
                    send.IsEnabled = true;
                    send.Content = savedContent;
                }
            };

            // Foco inicial: el correo si está vacío, si no la descripción.
            dialog.Loaded += (_, __) => { if (emailBox.Text.Trim().Length == 0) emailBox.Focus(); else briefBox.Focus(); };

            // Blocks until the window is closed by Cancel, by a confirmation button or by the
            // window chrome.
            dialog.ShowDialog();
        }

        // Confirmación dentro de la misma ventana, con dos botones de cierre.
        private static void ShowSent(Window dialog, Border card, string email, List<string> failedUploads)
        {
            // Replaces the card's child in place, so the same window switches to the confirmation
            // and resizes its height to fit.
            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(new TextBlock
            {
                Text = "Petición recibida",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = AiNavy,
            });
            // The bottom margin is 8 when a failure notice follows and 16 otherwise, so the space
            // before the buttons ends up at 16 in both cases.
            stack.Children.Add(new TextBlock
            {
                Text = "Tu petición ha quedado anotada en PIXY y la respondemos a " + email + " en soporte@vendor.example. Si tienes el plan Gestión, la gestionamos primero sobre una prueba local con tus datos reales; si es un trabajo puntual, te pasamos el precio y el tiempo antes de empezar.",
                FontSize = 12,
                Foreground = AiMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, failedUploads != null && failedUploads.Count > 0 ? 8 : 16),
            });
            // Shown only when at least one upload failed, listing the file names joined with
            // commas.
            if (failedUploads != null && failedUploads.Count > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "No se pudieron adjuntar: " + string.Join(", ", failedUploads) + ". Si hacen falta, mándanoslas al mismo correo.",
                    FontSize = 11.5,
                    Foreground = AiAccent,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16),
                });
            }
            // El primer botón cierra y abre Support Center; el segundo solo cierra.
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var close = QuietButton("Cerrar");
            close.MinWidth = 120;
            close.Margin = new Thickness(0, 0, 8, 0);
            // Closes the dialog first and then opens the support center. Any exception from that
            // is swallowed, because the confirmation text was already shown.
            close.Click += (_, __) =>
            {
                dialog.Close();
                try { SupportCenterWindow.ShowCenter(); }
                catch { /* si el panel no abre, el mensaje de arriba ya confirma el envío */ }
            };
            row.Children.Add(close);
            var nextStep = PixyStyles.CreateStyledButton("Seguir con el correo", false, 34, 12.5);
            nextStep.MinWidth = 100;
            // Only closes the dialog; nothing else is opened.
            nextStep.Click += (_, __) => dialog.Close();
            row.Children.Add(nextStep);
            stack.Children.Add(row);
            card.Child = stack;
        }

        /// <summary>
        /// The single place that shows an error. It replaces any earlier text rather than adding to
        /// it, and makes the line visible.
        /// </summary>
        private static void Fail(TextBlock errorText, string message)
        {
            errorText.Text = message;
            errorText.Visibility = Visibility.Visible;
        }

        // Botón secundario con la plantilla de la marca y esquinas de 8 px.
        private static Button QuietButton(string text, double height = 34)
        {
            // Replacing the template below removes the default button chrome, so the button's look
            // comes only from that template's bordered box.
            var b = new Button
            {
                Content = text,
                Height = height,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = AiNavy,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(16, 0, 16, 0),
            };
            try
            {
                // If parsing fails, the button keeps its default template, with the colours and
                // sizes set above.
                b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border Background='Transparent' BorderBrush='#00134C' BorderThickness='1' CornerRadius='8' Padding='16,0'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
            }
            catch { }
            return b;
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = AiNavy,
                Margin = new Thickness(2, 0, 0, 5),
            };
        }

        private static TextBox Field(string initial)
        {
            // A null initial value becomes empty text. The 32 px height and the rounding come from
            // the shared text box styling helper.
            var t = new TextBox { Text = initial ?? "" };
            PixyStyles.StyleTextBoxRounded(t, 32);
            return t;
        }

        // Multilínea con esquinas 8 px, a juego con el resto de campos.
        private static void StyleMultilineRounded(TextBox box)
        {
            // AcceptsReturn lets Enter insert a line break in the brief instead of ending the
            // input.
            box.FontSize = 12.5;
            box.Foreground = AiNavy;
            box.Padding = new Thickness(0);
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            try
            {
                // The ScrollViewer must be named PART_ContentHost because TextBox puts its
                // editable text there. On focus the border grows from 1 to 2 px while the padding
                // shrinks from 9,6 to 8,5, so the text does not move.
                box.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'><Border x:Name='PART_Border' Background='White' BorderBrush='#00134C' BorderThickness='1' CornerRadius='8' Padding='9,6'><DockPanel><TextBlock x:Name='PART_Placeholder' DockPanel.Dock='Top' Text='{TemplateBinding Tag}' Foreground='#8FA7D9' Visibility='Collapsed'/><ScrollViewer x:Name='PART_ContentHost' BorderThickness='0' Background='Transparent' VerticalScrollBarVisibility='Auto'/></DockPanel></Border><ControlTemplate.Triggers><Trigger Property='IsFocused' Value='True'><Setter TargetName='PART_Border' Property='BorderThickness' Value='2'/><Setter TargetName='PART_Border' Property='Padding' Value='8,5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            }
            catch { }
        }

        // Plantilla de segmento con las esquinas indicadas.
        private static void ApplySegmentStyle(RadioButton rb, CornerRadius corners)
        {
            // Builds the XAML corner string in TopLeft, TopRight, BottomRight, BottomLeft order,
            // the order XAML expects. For example, CornerRadius(8,0,0,8) becomes "8,0,0,8".
            var cr = corners.TopLeft + "," + corners.TopRight + "," + corners.BottomRight + "," + corners.BottomLeft;
            // The fill border and the content presenter share one grid cell. When the segment is
            // checked, the trigger shows the fill and switches the text colour, so the chosen
            // segment appears inverted.
            var xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'><Border x:Name='seg' Background='#FFFFFF' BorderBrush='#00134C' BorderThickness='1' CornerRadius='" + cr + "'><Grid><Border x:Name='sel' Background='#00134C' Visibility='Collapsed'/><ContentPresenter x:Name='txt' TextElement.Foreground='#00134C' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='12,0'/></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='sel' Property='Visibility' Value='Visible'/><Setter TargetName='txt' Property='TextElement.Foreground' Value='#FFFFFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            try
            {
                // If parsing fails, the radio button keeps its standard look, but grouping and the
                // Checked handler still work.
                rb.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            }
            catch { }
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute = true lets the shell open the URL in the default browser; on .NET
            // Core and later it defaults to false, and a URL cannot be started as a plain process.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception) { /* sin navegador disponible: no pasa nada */ }
        }

        /// <summary>
        /// Plain data for one selectable service, filled in through object initialisers in the
        /// ServiceKinds array.
        /// </summary>
        private sealed class ServiceKind
        {
            public string Key;
            public string Tab;
            public string Title;
            public string Body;
            public string[] Points;
            public string Hint;
        }

        /// <summary>
        /// One picked image, held fully in memory until it is sent. Its MIME type is fixed from the
        /// extension when it is added.
        /// </summary>
        private sealed class Attachment
        {
            public string Name;
            public byte[] Bytes;
            public string Mime;
        }
    }
}
