/*
 * Names the three jobs a setup run performs: Install, Uninstall and Apply.
 */
namespace ValriVio
{
    enum Mode { Install, Uninstall, Apply }
}
