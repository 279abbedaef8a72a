// Only a namespace: AwayMessageForm, BlockListForm and BroadcastForm import it; their types all live in GalriTro.
namespace GalriTro.CallaTec
{
}
