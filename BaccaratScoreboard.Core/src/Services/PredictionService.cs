/*
 * Builds a PredictionResult by asking DerivedRoadService, once for a Banker next hand and once for
 * a Player next hand, which colour each of three derived roads would show. Road 1 fills the
 * big-eye fields with hollow cells, road 2 fills the small-road fields with solid cells, and road
 * 3 fills the cockroach fields with slashes. A true answer means red and a false answer means
 * blue.
 */
using BaccaratScoreboard.Core.Models;

namespace BaccaratScoreboard.Core.Services
{
    public class PredictionService
    {
        private readonly DerivedRoadService _derivedRoadService;

        public PredictionService()
        {
            _derivedRoadService = new DerivedRoadService();
        }

        /// <summary>
        /// 根据当前牌路预测下一局的大眼仔、小路、蟑螂仔颜色
        /// </summary>
        public PredictionResult Predict(List<List<BigRoadEntry>> bigRoadColumns)
        {
            var result = new PredictionResult();
            // Null or empty input returns a result whose six fields are all Empty, because that
            // enum member is 0.
            if (bigRoadColumns == null || bigRoadColumns.Count == 0)
                return result;

            // 预测庄=红 的情况 (Banker)
            var bigEyeRed = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Banker, 1);
            var smallRed = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Banker, 2);
            var cockroachRed = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Banker, 3);

            // 预测闲=蓝 的情况 (Player)
            var bigEyeBlue = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Player, 1);
            var smallBlue = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Player, 2);
            var cockroachBlue = _derivedRoadService.PredictDerived(bigRoadColumns, ResultType.Player, 3);

            // A null prediction leaves the field at its default Empty, which keeps "no prediction"
            // apart from either colour.
            if (bigEyeRed.HasValue)
                result.BigEyeIfBanker = bigEyeRed.Value ? CellType.RedHollow : CellType.BlueHollow;
            if (bigEyeBlue.HasValue)
                result.BigEyeIfPlayer = bigEyeBlue.Value ? CellType.RedHollow : CellType.BlueHollow;

            if (smallRed.HasValue)
                result.SmallRoadIfBanker = smallRed.Value ? CellType.RedSolid : CellType.BlueSolid;
            if (smallBlue.HasValue)
                result.SmallRoadIfPlayer = smallBlue.Value ? CellType.RedSolid : CellType.BlueSolid;

            if (cockroachRed.HasValue)
                result.CockroachIfBanker = cockroachRed.Value ? CellType.RedSlash : CellType.BlueSlash;
            if (cockroachBlue.HasValue)
                result.CockroachIfPlayer = cockroachBlue.Value ? CellType.RedSlash : CellType.BlueSlash;

            return result;
        }
    }
}
