/*
 * Deserializes small pattern projects from client JSON, buffers them through BufferedFeedback at a
 * fixed step, and checks the motor intensities at chosen time keys.
 */
namespace TorviLor.Tests
{
    using System.Collections.Generic;
    using System.Linq;

    using Bhaptics.Tact;

    using Newtonsoft.Json;

    using TorviLor.Support;
    using TorviLor.Utils;

    using Xunit;

    /// <summary>
    /// Pattern projects given as client JSON, buffered by BufferedFeedback through the embedded
    /// mappings (tactosy.json: motor = (int)(X*4) + 5*(int)(Y*3), intensity 1).
    /// </summary>
    public class TactTests
    {
        /// <summary>
        /// Single throws unless exactly one frame for the position exists at that time, so a
        /// missing or doubled frame fails the test here.
        /// </summary>
        private static Dictionary<int, int> Motors(BufferedFeedback buffered, int millis, PositionType position)
        {
            return buffered.HapticFeedback[millis].Single(frame => frame.Position == position)
                .DotPoints.ToDictionary(point => point.Index, point => point.Intensity);
        }

        [Fact]
        public void PathModeMovesAlongThePathAndBlendsIntensityAlongTheSegment()
        {
            var project = JsonConvert.DeserializeObject<Project>(@"{""Tracks"":[{""Effects"":[{
                ""StartTime"":0,""OffsetTime"":100,""Modes"":{""Left"":{""Mode"":""PATH_MODE"",""PathMode"":{""Feedback"":[
                    {""PointList"":[{""X"":0,""Y"":0,""Intensity"":0.5,""Time"":0},{""X"":1,""Y"":0,""Intensity"":1,""Time"":100}]}]}}}}]}]}");

            // At a 20 ms step the keys run 0 to 100 and EndTime is one step past the last. At 20,
            // X is 0.2 and (int)(0.2*4) is 0, giving motor 0. The intensity is 0.5 + 0.5*0.2 =
            // 0.6, which gives 60. At 60, (int)(0.6*4) is 2 and the intensity is 0.8, giving motor
            // 2 at 80.
            var buffered = new BufferedFeedback(project, 20, new MappingService());

            Assert.Equal(new[] {0, 20, 40, 60, 80, 100}, buffered.HapticFeedback.Keys.OrderBy(k => k));
            Assert.Equal(120, buffered.EndTime);
            Assert.Equal(new Dictionary<int, int> {{0, 50}}, Motors(buffered, 0, PositionType.Left));
            Assert.Equal(new Dictionary<int, int> {{0, 60}}, Motors(buffered, 20, PositionType.Left));
            Assert.Equal(new Dictionary<int, int> {{2, 80}}, Motors(buffered, 60, PositionType.Left));
            Assert.Equal(new Dictionary<int, int> {{4, 100}}, Motors(buffered, 100, PositionType.Left));
            // The newer 6-motor arm plays alongside: motor 4 of 20 at 100 becomes motor 2 at 50.
            Assert.Equal(50, Motors(buffered, 100, PositionType.ForearmL)[2]);
        }

        [Fact]
        public void DotModePlaysEachCollectionInItsShareOfTheEffect()
        {
            var project = JsonConvert.DeserializeObject<Project>(@"{
                ""Layout"":{""Layouts"":{""Left"":[{""X"":0,""Y"":0},{""X"":0.25,""Y"":0}]}},
                ""Tracks"":[{""Effects"":[{""StartTime"":100,""OffsetTime"":200,""Modes"":{""Left"":{""Mode"":""DotMode"",""DotMode"":{""Feedback"":[
                    {""StartTime"":0,""EndTime"":100,""PlaybackType"":""FADE_OUT"",""PointList"":[{""Index"":0,""Intensity"":1}]},
                    {""StartTime"":100,""EndTime"":200,""PointList"":[{""Index"":1,""Intensity"":0.5}]}]}}}}]}]}");

            // At a 50 ms step the effect starts at 100, so the 50 key holds no frames. The first
            // collection fades from 100 to 0 over 100–200, which gives 50 at 150. The second
            // collection runs 200–300 at 0.5, which gives 50.
            var buffered = new BufferedFeedback(project, 50, new MappingService());

            Assert.Empty(buffered.HapticFeedback[50]);
            Assert.Equal(new Dictionary<int, int> {{0, 100}}, Motors(buffered, 100, PositionType.Left));
            Assert.Equal(new Dictionary<int, int> {{0, 50}}, Motors(buffered, 150, PositionType.Left));
            // Both collections meet at 200: the first has faded out, the second starts.
            Assert.Equal(new Dictionary<int, int> {{0, 0}, {1, 50}}, Motors(buffered, 200, PositionType.Left));
            Assert.Equal(new Dictionary<int, int> {{1, 50}}, Motors(buffered, 300, PositionType.Left));
        }
    }
}
