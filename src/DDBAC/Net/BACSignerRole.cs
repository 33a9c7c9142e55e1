/*
 * Role passed to BACMessage.AddSignature; Issuer is its only value.
 */
namespace DDBAC.Net
{
	public enum BACSignerRole
	{
		Issuer
	}
}
