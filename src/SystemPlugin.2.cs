/*
 * A Plugin subclass that adds nothing beyond the base constructor.
 */
namespace Zalbevan
{
    public class SystemPlugin : Plugin
    {
        public SystemPlugin() : base()
        {
        }
    }
}
