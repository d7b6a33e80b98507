/*
 * Defines a Plugin subclass that adds no behaviour of its own.
 */
namespace Zalbevan
{
    public class SystemPlugin : Plugin
    {
        public SystemPlugin()
        {

        }
    }
}
