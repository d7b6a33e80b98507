/*
 * The native API of the host that the back end hands on to plugins and web socket servers; they
 * only store it and pass it along.
 */
namespace Zalbevan
{
    public interface INativeApi
    {
    }
}
