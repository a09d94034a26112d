/*
 * Byte-backed set of four sides; Environment, valued 0, is the default.
 */
namespace GalraVan;

internal enum Side : byte
{
    Environment,
    Player,
    Pet,
    Enemy
}
