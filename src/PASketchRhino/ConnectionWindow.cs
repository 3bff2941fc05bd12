/*
 * Shows a single pairing window with a QR code for a fresh invitation from BridgeServer, a button
 * that copies the same pairing link, and a list of paired devices, each with a button to forget
 * it. RefreshQR turns the invitation URI into a PNG QR image and keeps the link in pairingLink,
 * which CopyPairingLink then reads. A UI timer re-reads the device list while the window is open.
 * Open keeps at most one window alive through the static current field, and the Closed handler
 * clears it.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using System.Text.Json;
using QRCoder;

namespace PASketchRhino;

public sealed class ConnectionWindow : Form
{
    /// <summary>
    /// The one open window, or null. Open reads it to bring an existing window forward, and the
    /// Closed handler resets it so the next Open builds a new window.
    /// </summary>
    static ConnectionWindow? current;
    readonly ImageView qr = new() { Size = new Size(360, 360) };
    readonly Label state = new()
    {
        Font = new Font(SystemFonts.Default().Family, 12)
    };
    readonly StackLayout devices = new() { Orientation = Orientation.Vertical, Spacing = 6 };
    /// <summary>
    /// The image now shown in qr. It is kept so that it can be disposed when a new code replaces it
    /// or when the window closes.
    /// </summary>
    Bitmap? bitmap;
    /// <summary>
    /// An empty value means no valid invitation exists. RefreshQR clears it before each attempt,
    /// and CopyPairingLink copies nothing while it is empty.
    /// </summary>
    string pairingLink = "";
    /// <summary>
    /// Eto's UITimer interval is in seconds, so the paired list is rebuilt every 2 seconds and
    /// picks up devices that pair while the window stays open.
    /// </summary>
    readonly UITimer timer = new() { Interval = 2 };

    ConnectionWindow()
    {
        Title = "PA Sketch · Connect iPad";
        ClientSize = new Size(470, 720);
        Padding = 24;
        Resizable = false;
        var controlFont = new Font(SystemFonts.Default().Family, 12);

        var reload = new Button
        {
            Font = controlFont,
            Text = "New QR"
        };
        reload.Click += (_, _) => RefreshQR();

        var close = new Button
        {
            Font = controlFont,
            Text = "Close"
        };
        close.Click += (_, _) => Close();

        var copyLink = new Button
        {
            Font = controlFont,
            Text = "Copy Pairing Link"
        };
        copyLink.Click += (_, _) => CopyPairingLink();

        Content = new Scrollable
        {
            Border = BorderType.None,
            Content = new StackLayout
            {
                Spacing = 12,
                Items =
                {
                    new Label
                    {
                        Text = "iPad → Rhino Pen → Pair with QR",
                        Font = new Font(SystemFonts.Default().Family, 17, FontStyle.Bold)
                    },
                    new Label
                    {
                        Font = controlFont,
                        Text = "Pair once. Reconnect automatically next time."
                    },
                    qr,
                    state,
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Items = { reload, close }
                    },
                    copyLink,
                    new Label
                    {
                        Font = controlFont,
                        Text = "No camera? Copy here, then Paste in iPad PA Sketch."
                    },
                    new Label
                    {
                        Font = controlFont,
                        Text = "Paired iPads"
                    },
                    new Scrollable
                    {
                        Height = 100,
                        Content = devices
                    },
                    new Label
                    {
                        Font = controlFont,
                        Text = "Developed by AlveRen",
                        TextColor = Colors.Gray
                    }
                }
            }
        };
        timer.Elapsed += (_, _) => RefreshDevices();
        // Closing stops and frees the timer so RefreshDevices does not run on a closed window,
        // closes the open invitation on the server, frees the last QR bitmap and clears current.
        Closed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            BridgeServer.CloseInvitation();
            bitmap?.Dispose();
            current = null;
        };
        // The first QR code and the device list are built before the timer starts, so the window
        // opens already filled in.
        RefreshQR();
        RefreshDevices();
        timer.Start();

    }

    /// <summary>
    /// Asks the server for a new invitation, encodes its URI as a QR code and swaps the image in.
    /// If any step throws, the image is cleared and the label shows the exception message.
    /// </summary>
    void RefreshQR()
    {
        pairingLink = "";
        try
        {
            object invitation = BridgeServer.OpenInvitation();
            pairingLink = SecureInvitation.URI(invitation);
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(
                pairingLink,
                QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            var next = new Bitmap(new MemoryStream(
                code.GetGraphic(8, true)));
            // The new image is assigned before the old one is disposed, so the view never holds a
            // disposed bitmap.
            var previous = bitmap;
            bitmap = next;
            qr.Image = next;
            previous?.Dispose();
            state.Text = "One iPad · Valid for 5 minutes · Keep this window open";
        }
        catch (Exception error)
        {
            pairingLink = "";
            qr.Image = null;
            state.Text = error.Message;
        }
    }
    void CopyPairingLink()
    {
        // Copying always opens a new invitation first. The copied link and the code on screen
        // therefore match, and the copied link gets a fresh validity period.
        RefreshQR();
        // When the refresh failed, the label already shows the error and there is no link to copy.
        if (string.IsNullOrEmpty(pairingLink)) return;
        try
        {
            using Clipboard clipboard = new();
            clipboard.Text = pairingLink;
            state.Text = "Copied · Paste on your iPad within 5 minutes";
        }
        catch (Exception error)
        {
            state.Text = "Could not copy. Use the QR code. " + error.Message;
        }
    }

    void RefreshDevices()
    {
        // The items are read back by serializing each one to JSON. Every item must therefore
        // serialize with string "id" and "name" properties, and GetProperty throws if either is
        // missing.
        object[] paired = BridgeServer.Devices();
        // The list is rebuilt from scratch on each call, including every timer tick.
        devices.Items.Clear();
        if (paired.Length == 0)
        {
            devices.Items.Add(new Label
            {
                Font = new Font("Apple SD Gothic Neo", 12),
                Text = "No paired iPads yet."
            });
            return;
        }
        foreach (object item in paired)
        {
            var element = JsonSerializer.SerializeToElement(item);
            string id = element.GetProperty("id").GetString()!;
            string name = element.GetProperty("name").GetString()!;
            var remove = new Button
            {
                Font = new Font("Apple SD Gothic Neo", 12),
                Text = "Forget"
            };
            // The handler captures the id and name of this loop iteration, so each button forgets
            // only its own device.
            remove.Click += (_, _) =>
            {
                if (MessageBox.Show(
                    this,
                    "Forget " + name + "? Drawings and Rhino files are kept.",
                    "Forget iPad",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Question) == DialogResult.Yes)
                {
                    // The list is redrawn right after the revoke rather than on the next timer
                    // tick.
                    BridgeServer.Revoke(id);
                    RefreshDevices();
                }
            };
            devices.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Items =
                {
                    new Label
                    {
                        Font = new Font("Apple SD Gothic Neo", 12),
                        Text = name
                    },
                    remove
                }
            });
        }
    }

    /// <summary>
    /// A second call while the window is open only brings that window to the front. Otherwise a new
    /// window is created, owned by Rhino's main window for the document.
    /// </summary>
    public static void Open(RhinoDoc doc)
    {
        if (current is not null)
        {
            current.BringToFront();
            return;
        }
        current = new ConnectionWindow();
        current.Owner = RhinoEtoApp.MainWindowForDocument(doc);
        current.Show();
    }
}
