/*
 * Tracks overall sync progress as percentages shared out among fixed stages by weight, and the
 * nine initial weights add up to 100. FinishStage marks a stage done, which freezes its percent.
 * UpdateStageWeight replaces one unfinished stage's weight and re-divides whatever the finished
 * stages leave among the unfinished ones. Both methods report failure through their return value.
 */
using System;
using System.Linq;
using LanguageExt;
using LanguageExt.Common;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization
{
    public class SyncProgress
    {
        private readonly Lst<SyncProgressItem> _progressInfo;

        public SyncProgress()
        {
            // Each stage is listed once, so a lookup by stage finds its single item.
            _progressInfo = List(
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.Upload,
                    Weight = 33
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.Settings,
                    Weight = 12
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.DataCleaning,
                    Weight = 21
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.TaskDefinitions,
                    Weight = 10
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.Tasks,
                    Weight = 4
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.SharedResources,
                    Weight = 5
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.DataModels,
                    Weight = 5
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.ContactManagers,
                    Weight = 5
                },
                new SyncProgressItem()
                {
                    SyncProgressStages = SyncProgressStage.Forms,
                    Weight = 5
                }
            );
        }

        public bool FinishStage(SyncProgressStage stage)
        {
            // Returns true after marking the stage finished, and false when the stage is missing
            // or already finished, since only unfinished items match. A finished stage keeps its
            // last computed Percent, which is zero if UpdateStageWeight never ran.
            return _progressInfo.Find(e => e.SyncProgressStages == stage && !e.IsFinished).Match(e => e.IsFinished = true, () => false);
        }

        public Either<string, int> UpdateStageWeight(SyncProgressStage stage, decimal actualWeight)
        {
            return _progressInfo.Find(e => e.SyncProgressStages == stage).Match(e =>
            {
                if (e.IsFinished)
                {
                    return Left<string, int>("stage finished");
                }

                e.Weight = actualWeight;

                // Finished stages keep the percent they had when they finished, and their sum is
                // taken from 100 before the rest is shared out.
                var finishedPercentTotal = _progressInfo.Where(s => s.IsFinished).Sum(s => s.Percent);



                var weightTotal = _progressInfo.Where(s => !s.IsFinished).Sum(s => s.Weight);


                // Every unfinished item gets the remainder times its own share of the unfinished
                // weight. For example, with 30 percent finished, weight 10 and an unfinished total
                // of 100, the item gets 7.
                _progressInfo.Where(s => !s.IsFinished).Iter(s => s.Percent = weightTotal == 0 ? 0 : (100 - finishedPercentTotal) * (s.Weight / weightTotal));

                // Returns the updated stage's new percent, rounded. With nothing finished and
                // Settings changed from 12 to 22, the unfinished total is 110 and Settings gets
                // 100 × 22 / 110 = 20.
                return Right<string, int>((int)Math.Round(e.Percent));
            }, () => Left<string, int>("stage not found"));
        }

        private class SyncProgressItem
        {
            public SyncProgressStage SyncProgressStages;

            public decimal Weight;

            /// <summary>
            /// Share of overall progress, 0 until the first UpdateStageWeight call recomputes it.
            /// </summary>
            public decimal Percent;

            public bool IsFinished;
        }
    }
}
