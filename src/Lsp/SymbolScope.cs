/*
 * Scope categories for a symbol: local, member, top-level or enum member.
 */
namespace Mivalix.Lsp
{
    public enum SymbolScope { Local, Member, TopLevel, EnumMember }
}
