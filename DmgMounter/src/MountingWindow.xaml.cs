/*
 * Shows progress while an image is mounted on a worker thread, then hides itself and stays alive
 * to keep the mount. Closing the window disposes the disk, image and registry record and ends the
 * app. Mounting runs under the cross-process lock, so the already-mounted check and the
 * registration happen as one step. An image that is already mounted has its mount point opened
 * instead. Failures show a dialog on the UI thread and then close.
 */
using DmgMounter.DMG;
using DmgMounter.Native;
using Dialogs;
using RocketUI;
using RocketUI.Windows;
using System;
using System.Diagnostics;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace DmgMounter
{
    /// <summary>
    /// Interaction logic for MountingWindow.xaml
    /// </summary>
    public partial class MountingWindow : CustomWindow
    {
        private IDisposable _imageRegistry;
        private DmgImage _dmgImage;
        private VirtualDisk _virtualDisk;

        public MountingWindow() : this(null) { }
        public MountingWindow(string fileDisplayName)
        {
            InitializeComponent();
            // Without a name, as from the parameterless constructor, a generic message is shown.
            DetailText.Text = fileDisplayName is null ? "Mounting..." : $"Mounting {fileDisplayName}...";
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Grays out system-menu item 0xF060 once the window handle exists.
            var hwndSource = (HwndSource)HwndSource.FromVisual(this);
            var hSysMenu = NativeMethods.GetSystemMenu(hwndSource.Handle, false);
            NativeMethods.EnableMenuItem(hSysMenu, 0xF060, NativeMethods.MF_GRAYED);
        }

        internal void MountAsync(string imageFilePath)
        {
            var task = Task.Run(() =>
            {
                // The lock is released when this block ends, after the record has been added or
                // the failure dialog dismissed.
                using (ImageRegistry.AcquireExclusive())
                {
                    // Check if it's already mounted
                    if (ImageRegistry.IsMounted(imageFilePath, out var existingMountPoint))
                    {
                        // Ensures exactly one trailing backslash: "E:" and "E:\" both become
                        // "E:\". A failed shell open is ignored.
                        var path = existingMountPoint.TrimEnd('\\') + @"\";
                        try { Process.Start(path); } catch { }
                        // Close must run on the UI thread. It triggers OnClosed, which shuts the
                        // app down.
                        Dispatcher.Invoke(() => Close());
                        return;
                    }

                    try
                    {
                        _dmgImage = DmgImage.FromFile(imageFilePath);
                        _virtualDisk = new VirtualDisk(_dmgImage);
                        var mountPoint = _virtualDisk.Mount();

                        // The record is added only after the mount succeeds. It is kept in a field
                        // so it stays registered as long as the window lives.
                        _imageRegistry = ImageRegistry.Add(imageFilePath, mountPoint);

                        var path = mountPoint.TrimEnd('\\') + @"\";
                        try { Process.Start(path); } catch { }

                        Dispatcher.Invoke(() =>
                        {
                            // Hidden rather than closed, because closing would dispose the disk
                            // and end the mount.
                            Visibility = Visibility.Hidden;
                        });
                    }
                    catch (EncryptedImageNotSupportedException)
                    {
                        // Each failure path closes the window. OnClosed then disposes whatever was
                        // already created, such as an image without a disk.
                        Dispatcher.Invoke(() =>
                        {
                            TaskDialog.Show(
                                "MacDrive 11",
                                "Can't mount encrypted image",
                                "MacDrive 11 doesn't currently support encrypted disk images.",
                                Images.StatusError());
                            Close();
                        });
                    }
                    catch (UnrecognizedImageFormatException)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TaskDialog.Show(
                                "MacDrive 11",
                                "Can't mount image",
                                "The file type isn't recognized.",
                                Images.StatusError());
                            Close();
                        });
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TaskDialog.Show(
                                "MacDrive 11",
                                "Can't mount image",
                                ex.Message,
                                Images.StatusError());
                            Close();
                        });
                    }
                }
            });

            // Only faults thrown outside the inner try, for example from the lock or the registry
            // lookup, reach here. They close the window instead of going unobserved.
            task.ContinueWith((t) =>
            {
                // Check for unhandled exception to prevent the app from crashing
                if (t.IsFaulted)
                {
                    Dispatcher.Invoke(Close);
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The disk is disposed before the image its read handler uses, and the record last.
            // Null fields from a failed or skipped mount are passed over.
            _virtualDisk?.Dispose();
            _dmgImage?.Dispose();
            _imageRegistry?.Dispose();
            App.Current.Shutdown();
        }
    }
}
