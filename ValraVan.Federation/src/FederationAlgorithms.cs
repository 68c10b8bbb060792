using System.Text;

namespace ValraVan.Federation;

/// <summary>The pinned algorithm identifiers and the protocol's signing context.</summary>
public static class FederationAlgorithms
{
    /// <summary>The post-quantum signature algorithm used for every federation signature.</summary>
    public const string Signature = "ML-DSA-65";

    /// <summary>The post-quantum key-encapsulation algorithm.</summary>
    public const string Kem = "ML-KEM-768";

    /// <summary>
    /// The domain-separation context bound into every federation signature (FIPS 204
    /// context string). Because signatures are context-bound, a signature made for a
    /// different protocol or version never verifies here.
    /// </summary>
    public static readonly byte[] Context = Encoding.UTF8.GetBytes("valravan.federation.v1");

    /// <summary>The context string used for peer enrolment tokens.</summary>
    public static readonly byte[] EnrolmentContext = Encoding.UTF8.GetBytes("valravan.enrollment.v1");
}
