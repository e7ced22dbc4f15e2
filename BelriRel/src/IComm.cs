/*
 * Frame transport used by the bootloaders: Init opens it, ConfigureFilter sets reception,
 * WriteMessage and ReadMessage exchange frames, and Close releases it.
 */
namespace BelriRel
{
    internal interface IComm
    {
        void Init(string connection, BitTiming nominal, BitTiming data);
        void ConfigureFilter(bool enableAll);
        void ConfigureFilter(bool isExtendedId, uint rangeMin, uint rangeMax);
        void WriteMessage(FdCanMessage message);
        bool ReadMessage(out FdCanMessage message);
        void Close();
    }
}
