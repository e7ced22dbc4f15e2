/*
 * Run switches passed to the bootloader flow: verification only, and starting a custom bootloader.
 */
namespace BelriRel
{
    public class Options
    {
        public bool VerifyOnly;
        public bool StartCustomBootloader;

        public Options(bool verifyOnly, bool startCustomBootloader)
        {
            VerifyOnly            = verifyOnly;
            StartCustomBootloader = startCustomBootloader;
        }
    }
}
