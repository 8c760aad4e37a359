/*
 * Takes ammo of a kind GameState picks at random. It answers RETRY when nothing could be taken and
 * logs what was removed on success.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class TakeAmmoEffect : EffectBase
    {
        public override string Code => "take_ammo";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.TryTakeRandomAmmo(out var ammoKey, out var removedAmount))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            // The key and amount from TryTakeRandomAmmo are used only for this log line.
            Logger.LogInfo($"TakeAmmoEffect: Took {removedAmount} {ammoKey} ammo");
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
