/*
 * Runs the firmware update flow end to end against the service process. One test flashes an ALF
 * package to the local adapter, refusing a corrupted package and one for the wrong chip, and
 * checks the new version after an unplug and replug. The other accepts a numeric-compare
 * association, switches the remote device to its admin image, flashes it, and waits for the new
 * version it reports. Each step that depends on the service is polled with ServiceProcess.WaitFor
 * rather than asserted at once. Alf builds each package in memory, so a test can corrupt it or
 * vary its chip, category, product id and svn before writing it to a uniquely named temporary
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Valdano.ElfToAlf;
using Valdano.Tests.Service;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Wireless.API.Ultrawideband.Classes.WirelessUsb;
using Valdano.Wireless.API.Ultrawideband.WirelessUSB;
using Valdano.Wireless.Core;
using Xunit;

namespace Valdano.Tests.Device
{
    /// <summary>
    /// The firmware update dialog's job, through the service with the stand-in adapter (its radio's
    /// flash: stubs/win32/device_flash.c) and the client API: an ALF package the user picks is
    /// verified against the radio and written to its flash; the radio runs it once restarted.
    /// </summary>
    public class FirmwareUpdateTests
    {
        [Fact]
        public void PickedPackageIsFlashedToTheRadioWhichRunsItOnceRestarted()
        {
            // A new GUID name per run keeps packages from clashing, and the finally block deletes
            // the file even when an assertion fails.
            string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".alf");
            try
            {
                using (ServiceProcess service = new ServiceProcess(true))
                {
                    UltrawidebandAdapterManager manager = service.Register("FirmwareUpdateTests");
                    WirelessUsbAdapterProtocol adapter = null;
                    // The adapter may not be listed yet, so the lambda re-reads the list on every
                    // poll and assigns adapter. Flashing is only tried once the adapter is Enabled
                    // and can flash.
                    Assert.True(ServiceProcess.WaitFor(() =>
                        (adapter = manager.AdapterProtocols.SafeList.OfType<WirelessUsbAdapterProtocol>().FirstOrDefault()) != null &&
                        adapter.InitializationState == AdapterProtocolInitializationState.Enabled && adapter.CanFlashFirmware));
                    Assert.True(adapter.IsFirmwareFlashable);
                    Assert.Equal("HWA(1.2.3)", adapter.FirmwareVersion);
                    Assert.Equal("AL5614-HWA", adapter.FirmwareProductString);

                    // A package whose hash does not match its contents is refused.
                    byte[] alf = Alf(ValdanoUltrawidebandChip.Valdano5300, ValdanoProductCategory.WHCI, 0x1234, 0x5700, 20000);
                    // Flipping one bit of byte 50 changes the contents but leaves the trailing
                    // SHA-256 as written, so the two no longer match.
                    alf[50] ^= 1;
                    File.WriteAllBytes(package, alf);
                    Assert.Equal(FirmwareVerifyResult.Invalid, adapter.FlashDevice(package).VerifyFirmware());

                    // So is one for another chip, though it names this product.
                    File.WriteAllBytes(package, Alf(ValdanoUltrawidebandChip.Valdano5350, ValdanoProductCategory.WHCI, 0x1234, 0x5700, 20000));
                    Assert.Equal(FirmwareVerifyResult.Invalid, adapter.FlashDevice(package).VerifyFirmware());

                    // Flipping the same bit again restores the original bytes, so the hash matches
                    // again.
                    alf[50] ^= 1;
                    File.WriteAllBytes(package, alf);
                    FirmwareFlashWrapper flash = adapter.FlashDevice(package);
                    // The restored package verifies as ValidNewer, and its version string is
                    // formed from category and svn as WHCI-20000.
                    Assert.Equal(FirmwareVerifyResult.ValidNewer, flash.VerifyFirmware());
                    Assert.Equal("WHCI-20000", flash.FirmwareVersion);
                    // Flashing proceeds asynchronously: completion is observed through Event,
                    // after which Progress reads 100.
                    flash.StartFlashProccess();
                    Assert.True(ServiceProcess.WaitFor(() => flash.Event == FirmwareFlashEvent.FirmwareFlashCompleted));
                    Assert.Equal(100f, flash.Progress);
                    // The flash session is ended before the adapter is unplugged.
                    adapter.FlashEnd();

                    // The new image only shows after an unplug and replug, when the reported
                    // version carries the svn, 1.2.20000.
                    service.SetAdapterPlugged(false);
                    Assert.True(ServiceProcess.WaitFor(() => !adapter.IsPresent));
                    service.SetAdapterPlugged(true);
                    Assert.True(ServiceProcess.WaitFor(() => adapter.IsPresent && adapter.FirmwareVersion == "WHCI-20000(1.2.20000)"));
                }
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public void PickedPackageIsFlashedToTheDeviceThroughItsAdminImage()
        {
            string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".alf");
            try
            {
                using (ServiceProcess service = new ServiceProcess(true))
                {
                    UltrawidebandAdapterManager manager = service.Register("FirmwareUpdateTests");
                    WirelessUsbNumericCompareAssociationEventArgs request = null;
                    // Only a numeric-compare request without an error is captured, so failed
                    // association events cannot satisfy the wait below.
                    manager.AssociationEvent += delegate(object sender, UltrawidebandAssociationEventArgs e)
                    {
                        if (e is WirelessUsbNumericCompareAssociationEventArgs && !e.ErrorOccured)
                            request = (WirelessUsbNumericCompareAssociationEventArgs)e;
                    };
                    // This is called after subscribing, so an association already pending is still
                    // delivered to the handler above.
                    manager.ResendPendingAssociationEvents();
                    Assert.True(ServiceProcess.WaitFor(() => request != null));
                    // Accepting the compare completes the association, after which the device must
                    // appear connected, boot-selectable and reporting version 123.
                    manager.AssociationComplete(request.AssociationIdentifier, true);
                    WirelessUsbRemoteRadio device = null;
                    Assert.True(ServiceProcess.WaitFor(() =>
                        (device = manager.WirelessProtocols.SafeList.OfType<WirelessUsbRemoteRadio>().FirstOrDefault()) != null &&
                        device.ConnectionState == WirelessProtocolConnectionState.Connected && device.IsValdanoBootSelectable &&
                        device.FirmwareVersion == "123"));

                    // The dialog prepares the device: it restarts in its admin image, whose
                    // interface the host opens to read the flash.
                    device.FlashPrepareDevice();
                    // The service sets CanFlashFirmware before the product string, so both are awaited.
                    Assert.True(ServiceProcess.WaitFor(() => device.CanFlashFirmware && device.FirmwareProductString != null));
                    Assert.Equal("AL5614-MSD", device.FirmwareProductString);

                    // The package uses category BRIDGE_MSD, product id 0x5720 and svn 130 for the
                    // admin image that reports the -MSD product string.
                    File.WriteAllBytes(package, Alf(ValdanoUltrawidebandChip.Valdano5300, ValdanoProductCategory.BRIDGE_MSD, 0x1234, 0x5720, 130));
                    FirmwareFlashWrapper flash = device.FlashDevice(package);
                    Assert.Equal(FirmwareVerifyResult.ValidNewer, flash.VerifyFirmware());
                    flash.StartFlashProccess();
                    Assert.True(ServiceProcess.WaitFor(() => flash.Event == FirmwareFlashEvent.FirmwareFlashCompleted));
                    // The session is closed here, and the device's return to its product image is
                    // awaited below rather than assumed.
                    device.FlashEnd();

                    // Back in its product image, the device runs and beacons the new version.
                    Assert.True(ServiceProcess.WaitFor(() => device.FirmwareVersion == "130"));
                }
            }
            finally
            {
                File.Delete(package);
            }
        }

        /// <summary>
        /// An ALF package as AlfFile reads it, for one chip, product category and USB id, carrying
        /// a small ELF image.
        /// </summary>
        private static byte[] Alf(ValdanoUltrawidebandChip chip, ValdanoProductCategory category, ushort vid, ushort pid, int svn)
        {
            // The 600-byte body depends on svn, so packages with different svn differ in content
            // and hash. Its first four bytes are then overwritten with the ELF magic number.
            byte[] elf = new byte[600];
            for (int i = 0; i < elf.Length; i++)
                elf[i] = (byte)(i * 13 + svn);
            Buffer.BlockCopy(new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F' }, 0, elf, 0, 4);

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(AlfFile.AlfMagic);
            writer.Write((ushort)AlfVersion.AlfVersion2);
            writer.Write((ushort)(AlfFile.FixedHeaderLength + 4));
            writer.Write((uint)chip);
            writer.Write((byte)category);
            writer.Write((byte)1);
            writer.Write((ushort)0);
            writer.Write((ulong)0);
            writer.Write(svn);
            // The build time is written as a long count of seconds since the Unix epoch.
            writer.Write((long)(new DateTime(2013, 3, 1) - new DateTime(1970, 1, 1)).TotalSeconds);
            writer.Write((uint)elf.Length);
            writer.Write(vid);
            writer.Write(pid);
            writer.Write(elf);
            // The SHA-256 covers every byte written so far, header and image together, and is
            // appended last; this is the check the bit flip in the first test breaks.
            using (SHA256 sha = SHA256.Create())
                writer.Write(sha.ComputeHash(stream.ToArray()));
            return stream.ToArray();
        }
    }
}
