/*
 * Kinds of configuration window, with Any set to -1, apart from None (0).
 */
namespace Zalbevan.Service;

public enum ConfigurationWindowType
{
    Any = -1,
    None = 0,
    Zalbevan = 1,
    OptionsPlus = 2,
}
