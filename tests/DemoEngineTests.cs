/*
 * Runs OM1CommCtrl in demo mode and checks what the demo machine answers: the alive checks and
 * versions, calibration and the hoop code, hoop moves, colour and stitch indices, correction
 * values, upper thread supervision, and a whole embroidery run driven by fragment requests. Each
 * test builds its own control through DemoControl and releases it at the end of a using block. The
 * embroidery test answers the machine's events from the OM1Command handler while the main thread
 * waits on an event handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OptimaCommands;
using Xunit;

namespace EcOnPc.Tests
{
	/// <summary>
	/// The demo machine, through OM1CommCtrl in demo mode.
	/// </summary>
	public class DemoEngineTests
	{
		/// <summary>
		/// Demo is set first, then the connection is marked FirmDownDone, and the tests send
		/// commands on the returned control at once.
		/// </summary>
		static OM1CommCtrl DemoControl()
		{
			OM1CommCtrl om1 = new OM1CommCtrl();
			om1.Demo = true;
			om1.ConnectionStatus = TConnectionStatus.FirmDownDone;
			return om1;
		}

		[Fact]
		public void TheMachineAnswersAliveAndItsVersions()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				Assert.True(om1.OM1OptimaAlive());
				Assert.True(om1.OM1EmbroideryFrameAlive());
				Assert.True(om1.OM1LoadVersionNM());
				Assert.True(om1.OM1LoadVersionSRM());
				Assert.Equal("V 2.05", om1.VersionNM);
				Assert.Equal("V 2.05", om1.VersionEM);
				// The foot and needle are read only after OM1UpdateStatus has returned true.
				Assert.True(om1.OM1UpdateStatus());
				Assert.Equal(TFootState.fsDown, om1.OM1GetPresserFootStatus());
				Assert.Equal(TNeedlePosition.npFrei, om1.OM1GetNeedlePosition());
			}
		}

		[Fact]
		public void CalibrationReportsTheAttachedHoop()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				om1.OM1EmbroideryFrameAlive();
				// Before OM1SRMCalibrate the module reports itself uncalibrated with an undefined
				// hoop; after it, the middle hoop is attached.
				Assert.Equal(TCalibrationState.pcUncal, om1.OM1GetCalibrated());
				Assert.Equal(THoopCode.hcUndef, om1.OM1GetHoopCode());
				Assert.True(om1.OM1SRMCalibrate());
				Assert.Equal(TCalibrationState.pcCalibrated, om1.OM1GetCalibrated());
				Assert.Equal(THoopCode.hcMiddleHoop, om1.OM1GetHoopCode());
				om1.OM1SetHoopCode(THoopCode.hcLargeHoop);
				// The code set from the PC is read back after another alive exchange with the
				// frame.
				om1.OM1EmbroideryFrameAlive();
				Assert.Equal(THoopCode.hcLargeHoop, om1.OM1GetHoopCode());
			}
		}

		[Fact]
		public void TheHoopStandsWhereItWasMoved()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				Coordinate position;
				Assert.True(om1.OM1MoveSRMHoop(-300, 1500));
				Assert.True(om1.OM1GetHoopPositionAbsolute(out position));
				Assert.Equal("-300,1500", position.ToString());
				// OM1MoveSRMHoop sets the absolute position and OM1MoveSRMHoopShort moves relative
				// to it: -300 - 100 = -400 and 1500 + 27 = 1527.
				Assert.True(om1.OM1MoveSRMHoopShort(-100, 27));
				Assert.True(om1.OM1GetHoopPositionAbsolute(out position));
				Assert.Equal("-400,1527", position.ToString());
			}
		}

		[Fact]
		public void ColourAndStitchIndexComeBackAsSetAndSoDoTheCorrectionValues()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				Assert.True(om1.OM1SetSRMColorIdx(3));
				Assert.True(om1.OM1SetSRMStitchIdx(4660));
				uint color = 0, stitch = 0;
				Assert.True(om1.OM1GetSRMColorAndStitchIndex(ref color, ref stitch));
				Assert.Equal(3u, color);
				Assert.Equal(4660u, stitch);
				// A negative correction value comes back with its sign.
				Assert.True(om1.OM1SetSRMKorrValues(-4, 7));
				Coordinate offset;
				Assert.True(om1.OM1GetSRMKorrValues(out offset));
				Assert.Equal("-4,7", offset.ToString());
			}
		}

		[Fact]
		public void SewingWithoutUpperThreadIsAllowedOnlyWhenSetSo()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				om1.OM1SetUpperThreadSupervision(TNoThreadSewing.ntAllowed);
				Assert.True(om1.OM1NoThreadSewingAllowed());
				// The setting can be switched back, and the query follows the last value set.
				om1.OM1SetUpperThreadSupervision(TNoThreadSewing.ntNotAllowed);
				Assert.False(om1.OM1NoThreadSewingAllowed());
			}
		}

		[Fact]
		public void AfterTheStartTheTicksAskForFragmentsReportProgressAndEnd()
		{
			using (OM1CommCtrl om1 = DemoControl())
			{
				List<string> events = new List<string>();
				ManualResetEvent finished = new ManualResetEvent(false);
				int length = 2500;
				// Each OM1Command drains the queue with GetNextOptimaEvent until ocnNotSet. A
				// fragment request is answered at once with SendExpFragment, progress is recorded
				// with the counter, and the end releases the waiting test thread.
				om1.OM1Command += delegate
				{
					int dat1 = 0, dat2 = 0;
					TOptimaCmdId id;
					while ((id = om1.GetNextOptimaEvent(ref dat1, ref dat2)) != TOptimaCmdId.ocnNotSet)
					{
						if (id == TOptimaCmdId.ocnGetExpFragment)
						{
							// dat2 is used as the fragment number: the first request is 0/0, and
							// 0/1 must follow.
							events.Add("fragment " + dat1 + "/" + dat2);
							ExpFragmentBuffer buffer = new ExpFragmentBuffer();
							buffer.expFragment = new ExpFragment[ExpFragmentBuffer.kMaxElements];
							// Fragment dat2 holds the part of the 2500 elements that the full
							// fragments before it leave over, capped at kMaxElements.
							int elements = Math.Min(ExpFragmentBuffer.kMaxElements, length - dat2 * ExpFragmentBuffer.kMaxElements);
							for (int i = 0; i < elements; i++)
								buffer.expFragment[i].deltaX = 1;
							Assert.True(om1.SendExpFragment(buffer, elements, dat1, dat2));
						}
						else if (id == TOptimaCmdId.ocnPCException && dat1 == (int)TPcExceptionType.exEmbroideryProgress)
							events.Add("progress " + om1.ProgressCounter);
						else if (id == TOptimaCmdId.ocnEmbroideryFinished)
							finished.Set();
					}
				};
				// Length, colour info and both start indices are all sent before OM1StartSRM.
				Assert.True(om1.OM1SendExpLength(length));
				Assert.True(om1.OM1SendExpColorInfo(1));
				Assert.True(om1.OM1SetSRMColorIdx(0));
				Assert.True(om1.OM1SetSRMStitchIdx(0));
				Assert.True(om1.OM1StartSRM());
				// The handler runs the embroidery to its end; the test gives up if the end does
				// not arrive within 30 seconds.
				Assert.True(finished.WaitOne(30000));
				Assert.Equal("fragment 0/0", events[0]);
				Assert.Contains("fragment 0/1", events);
				// The finished event is not recorded, so the last entry must be the progress
				// report that reached the full length.
				Assert.Equal("progress " + length, events[events.Count - 1]);
				Assert.Equal(length, om1.ProgressCounter);
				Coordinate position;
				om1.OM1GetHoopPositionAbsolute(out position);
				// The expected X of 500 - 2500 = -2000 treats each element's deltaX of 1 as one
				// step down from 500.
				Assert.Equal(500 - length, position.X);
			}
		}
	}
}
