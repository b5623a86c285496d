/*
 * Declares an empty public class, MatLabApi, that has no members.
 */
namespace Ixviro.Mondo
{
    public class MatLabApi
    {
    }
}
