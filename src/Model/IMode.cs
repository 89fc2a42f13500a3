/*
 * Read mode contract, where read runs one reading session on the device.
 */
namespace Sharpimeter.Model
{
    public interface IMode
    {

        void read();
        void endRead();
    }
}
