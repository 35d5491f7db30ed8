using UnityEngine;

namespace Galtavo.CasinoWallet;

/// <summary>
/// Marks a money bag: its id in the book ("" once cashed in) and its own copy of its item properties.
/// </summary>
internal sealed class MoneyBag : MonoBehaviour
{
    internal string Id = "";
    internal Item Properties;
}
