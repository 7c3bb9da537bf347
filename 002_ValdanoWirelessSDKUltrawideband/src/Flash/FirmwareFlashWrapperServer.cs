/*
 * Server-side flash wrapper that holds the flashable device and the firmware path, and after
 * verification the parsed ALF file and the target image slot. VerifyFirmware hands off to
 * FlashTest.VerifyFirmware, which fills Alf, FirmwareImg and the stored result. StartFlashProccess
 * then runs FlashTest.FlashMe on a background thread, and FlashMe refuses to flash without a
 * passing stored result, so verification must come first.
 */
using System;
using Valdano.Replication;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.API.Ultrawideband.Classes;
using Valdano.Utility.Log;

namespace Valdano.Wireless.SDK.Ultrawideband.Flash {

  [ReplicationServerItem]
	internal class FirmwareFlashWrapperServer : FirmwareFlashWrapper {

		IFlashable _flash = null;
		string _firmwarePath = null;
		T_E_BOOT_IMAGE_OPTION _firmwareImg;
    Valdano.ElfToAlf.AlfFile _alfFile;

		float _lastUpdate = 0f;

    internal FirmwareFlashWrapperServer() {
    }

    internal FirmwareFlashWrapperServer(IFlashable flash, string firmwarePath) {
			_flash = flash;
			_firmwarePath = firmwarePath;
		}

    /// <summary>
    /// Disposing releases the ALF file and clears the device and the path. After that,
    /// VerifyFirmware returns Invalid and StartFlashProccess returns at once.
    /// </summary>
    protected override void Dispose (bool isDisposing) {
      if (isDisposing) {
				if (_alfFile != null) {
					_alfFile.Dispose();
				}
				_alfFile = null;
        _firmwarePath = null;
        _flash = null;
			}

			base.Dispose (isDisposing);
		}

		public override void EndFlashProccess() {
			try {
				this.Dispose();
			} catch (Exception e) {
				Logging.Add(e);
			}
		}

    public override FirmwareVerifyResult VerifyFirmware() {
      FirmwareVerifyResult ret = FirmwareVerifyResult.Invalid;

      try {
        if (_flash != null) {
          ret = FlashTest.VerifyFirmware(_flash, this);
        }
      } catch (Exception e) {
        Logging.Add(e);
      }

      return ret;
    }

		public override void StartFlashProccess() {
			if(_flash == null) {
				return;
			}

			if (string.IsNullOrEmpty(_firmwarePath)) {
				return;
			}

			try {
				_flash.OnBeforeFirmwareUpdateStart();
			} catch (Exception e) {
				Logging.Add(e);
			}

			// The thread is started and never joined, so this method returns before flashing
			// finishes. The outcome is reported only through OnFirmwareUpdateComplete, with false
			// when FlashMe fails or throws.
			System.Threading.Thread flashThread = new System.Threading.Thread(() => {
				bool success = false;

				try {
					success = FlashTest.FlashMe(_flash, this);
				} catch (Exception e) {
					Logging.Add(e);
				}

				try {
					_flash.OnFirmwareUpdateComplete(success);
				} catch (Exception e) {
					Logging.Add(e);
				}
			});

			flashThread.Start();
		}

    internal Valdano.ElfToAlf.AlfFile Alf { 
      get { return _alfFile; }
      set { _alfFile = value; }
    }

    internal T_E_BOOT_IMAGE_OPTION FirmwareImg {
      get { return _firmwareImg; }
      set { _firmwareImg = value; }
    }

    internal string FirmwarePath {
      get { return _firmwarePath; }
    }

    internal IFlashable Flash {
      get { return _flash; }
    }

    /// <summary>
    /// Small increments are buffered until they add up to at least 1, then pushed to Progress
    /// together. For example, steps of 0.4 give 0.4, 0.8, and then 1.2, which is added to Progress
    /// before the buffer resets to 0.
    /// </summary>
    public void IncrementProgress(float incrementAmount) {
			_lastUpdate += incrementAmount;
      if (_lastUpdate >= 1f) {
				Progress += _lastUpdate;
        _lastUpdate = 0f;
      }
		}

    public void SetProgress(float progressAmount) {
      Progress = progressAmount;
      _lastUpdate = 0f;
    }

  }
}
