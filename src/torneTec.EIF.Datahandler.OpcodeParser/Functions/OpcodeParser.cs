/*
 * Walks machine code from given start addresses, generating one opcode object per reached address
 * and linking each one to the opcodes that lead to it. Along the way it emulates system state with
 * per-opcode action expressions, so that computed branch, call and skip targets can be followed.
 * ParseMultiple prepares the emulator once and then runs Parse for each start. Parse drives a
 * worklist of pending addresses with emulator snapshots, recurses into new calls, and uses
 * ProcessFunction to replay calls into already parsed code. OpcodeList, the shared emulator and
 * the opcode relation persist across calls. Progress helpers report per-start progress, and the
 * nested trace type prints failure traces to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.EIF.Action;
using torneTec.EIF.Dataobject.Definitions.Opcode;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Tools;
using torneTec.EIF.Tools.Base;
using torneTec.EIF.Tools.Opcode;
using OpcodeFlags = torneTec.EIF.Dataobject.Definitions.Opcode.Flags;
using ValueType = torneTec.EIF.Action.ValueType;
using SystemSnapshot = torneTec.EIF.Action.FunctionProcessorValueContainer<torneTec.EIF.Action.ValueTypeUInt64>.Snapshot;

namespace torneTec.EIF.Datahandler.OpcodeParser.Functions
{
	public class OpcodeParser
	{
		public OpcodeParser(TorneTec.Hbc.Data.Container Handle, TorneTec.Hbc.Data.Container Flags)
		{
			Initialize(Handle, Flags);
		}

		/// <summary>
		/// Builds every collaborator from the container. The base and opcode tools get the passed
		/// containers, while this instance keeps clones, and every action later evaluates against
		/// the cloned Flags. Most accessors and the generator are looked up in the container first
		/// and fall back to the data aspect. The opcode relation is always taken from the data
		/// aspect. Message sinks fall back to defaults, and the standard processor falls back to a
		/// new FunctionProcessorStandard. Calling it again does not clear OpcodeList, the caches or
		/// FirstRun.
		/// </summary>
		public void Initialize(TorneTec.Hbc.Data.Container Handle, TorneTec.Hbc.Data.Container Flags)
		{
			BaseTool = new torneTec.EIF.Tools.Base.Tool(Handle, Flags);
			this.Handle = Handle.Clone();
			this.Flags = Flags.Clone();
			OpcodeTool = new torneTec.EIF.Tools.Opcode.Tool(Handle, Flags);
			// Access must be set here, before the lines below that fall back to Access.DataAspect.
			Access = Handle.Get<TorneTec.Hbc.Data.Access>();
			iRelAddressable = Handle.Get<TorneTec.Hbc.Data.IRelationAccessor>("torneTec_EIF_Addressable");
			iRelOpcode2Opcode = Access.DataAspect.GetRelationAccessor("torneTec_EIF_Opcode", Handle);
			iRelOpcodeActionPrepare = Handle.Get<TorneTec.Hbc.Data.IRelationAccessor>("torneTec_EIF_Opcode_Action_Prepare");
			iRelMemory = Handle.Get<TorneTec.Hbc.Data.IRelationAccessor>("torneTec_EIF_Memory");
			iRelSWModuleActions = Handle.Get<TorneTec.Hbc.Data.IRelationAccessor>("torneTec_EIF_Datahandler_SWModule_Actions");
			this.iGenOpcode = (Handle.Get<TorneTec.Hbc.Data.IGenerator<TorneTec.Hbc.Data.IObjectBase>>("torneTec_EIF_Datahandler_Opcode") ?? Access.DataAspect.GetGenerator<TorneTec.Hbc.Data.IObjectBase>("torneTec_EIF_Datahandler_Opcode", Handle, Flags));
			this.iDatName = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("Name") ?? Access.DataAspect.GetDataAccessor<string>("Name"));
			this.iDatAddress = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<ulong>>("Address") ?? Access.DataAspect.GetDataAccessor<ulong>("Address"));
			this.iDatContent = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<IList<byte>>>("Code") ?? Access.DataAspect.GetDataAccessor<IList<byte>>("Code"));
			this.iDatOpcodeFlags = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<uint>>("Flags") ?? Access.DataAspect.GetDataAccessor<uint>("Flags"));
			this.iDatAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("Action") ?? Access.DataAspect.GetDataAccessor<string>("Action"));
			this.iDatActionPrepare = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionPrepare") ?? Access.DataAspect.GetDataAccessor<string>("ActionPrepare"));
			this.iDatActionExecute = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionExecute") ?? Access.DataAspect.GetDataAccessor<string>("ActionExecute"));
			this.iDatActionConditionPositive = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionConditionPositive") ?? Access.DataAspect.GetDataAccessor<string>("ActionConditionPositive"));
			this.iDatActionConditionNegative = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionConditionNegative") ?? Access.DataAspect.GetDataAccessor<string>("ActionConditionNegative"));
			this.iDatActionPost = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionPost") ?? Access.DataAspect.GetDataAccessor<string>("ActionPost"));
			this.iDatActionSkip = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<string>>("ActionSkip") ?? Access.DataAspect.GetDataAccessor<string>("ActionSkip"));
			this.iDatActionPrepareAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionPrepareAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionPrepareAction"));
			this.iDatActionExecuteAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionExecuteAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionExecuteAction"));
			this.iDatActionConditionPositiveAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionConditionPositiveAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionConditionPositiveAction"));
			this.iDatActionConditionNegativeAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionConditionNegativeAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionConditionNegativeAction"));
			this.iDatActionPostAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionPostAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionPostAction"));
			this.iDatActionSkipAction = (Handle.Get<TorneTec.Hbc.Data.IDataAccessor<object>>("ActionSkipAction") ?? Access.DataAspect.GetDataAccessor<object>("ActionSkipAction"));
			this.iMessagesProgress = (Handle.Get<Interfaces.IFMessagesProgress>() ?? Interfaces.IFMessagesProgressDefault);
			this.iMessages = (Handle.Get<Interfaces.IFMessages>() ?? Interfaces.IFMessagesDefault);
			// Only the standard processor can be supplied through the container; the emulation,
			// scratchpad and memory processors are always created fresh.
			this.iFunctionProcessorStandard = (Handle.Get<IFunctionProcessor>() ?? new FunctionProcessorStandard());
			// Holds the emulated system values that Parse snapshots, restores and resets between
			// starts; every Parse level and ProcessFunction share this one instance.
			this.iFunctionProcessorSystemEmulation = new FunctionProcessorValueContainer<ValueTypeUInt64>(false);
			this.iFunctionProcessorSystemScratchpad = new FunctionProcessorValueContainer<ValueTypeUInt64>(true);
			this.iFunctionProcessorMemoryAccessor = new FunctionProcessorMemory<ValueTypeUInt64>(Handle, Flags);
			// Named expressions are compiled once and evaluated repeatedly to read the next,
			// branch, skip and PC addresses of the current opcode.
			this.ActionOpcodeNext = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.next");
			this.ActionOpcodeNextPositive = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.next.positive");
			this.ActionOpcodeNextNegative = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.next.negative");
			this.ActionOpcodeSkip = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.skip");
			this.ActionPC = ActionExpression<ValueTypeUInt64>.GetAction("PC");
			this.ActionAddressMemRead = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.mem.read");
			this.ActionSizeMemRead = ActionExpression<ValueTypeUInt64>.GetAction("opc.size.mem.read");
			this.ActionAddressMemWrite = ActionExpression<ValueTypeUInt64>.GetAction("opc.address.mem.write");
			this.ActionSizeMemWrite = ActionExpression<ValueTypeUInt64>.GetAction("opc.size.mem.write");
		}

		/// <summary>
		/// Compiles an opcode's action texts and flags into an OpcodeInformation and caches it by
		/// its Name value. A later opcode with the same name receives the first one's entry, even
		/// if its own action texts differ.
		/// </summary>
		private OpcodeParser.OpcodeInformation GetOpcodeInformation(IObjectBase iObjectOpcode)
		{
			string name = this.iDatName.GetValue(iObjectOpcode);
			if (this.OpcodeInformationCache.ContainsKey(name))
			{
				return this.OpcodeInformationCache[name];
			}
			OpcodeParser.OpcodeInformation opcodeInformation = new OpcodeParser.OpcodeInformation(name, this.iDatActionPrepare.GetValue(iObjectOpcode), this.iDatActionExecute.GetValue(iObjectOpcode), this.iDatActionPost.GetValue(iObjectOpcode), this.iDatActionSkip.GetValue(iObjectOpcode), this.iDatActionConditionPositive.GetValue(iObjectOpcode), this.iDatActionConditionNegative.GetValue(iObjectOpcode), (Flags)this.iDatOpcodeFlags.GetValue(iObjectOpcode));
			this.OpcodeInformationCache.Add(name, opcodeInformation);
			return opcodeInformation;
		}

		/// <summary>
		/// Each step gets MessageProgressSubCountElements (60) units; for example, 3 starts plus
		/// the preparation step give 4 steps and a total of 240. The progress stopwatch is started
		/// here without a reset, and ProgressSet resets it.
		/// </summary>
		private void ProgressInit(int NoOfSteps)
		{
			this.MessageProgressCount = NoOfSteps * this.MessageProgressSubCountElements;
			this.MessageProgressHandle = this.iMessagesProgress.GetProgressHandle("OpcodeParser", this.MessageProgressCount);
			this.StopwatchProgress.Start();
			this.MessageProgressSubTimePeriod = this.MessageProgressSubTimePeriodBase;
		}

		/// <summary>
		/// Places progress at the start of Step (Step * 60) and restarts the sub-step timer. It is
		/// called only for the preparation step, with a fixed message.
		/// </summary>
		private void ProgressSet(int Step)
		{
			this.MessageProgressSubCount = 0;
			this.MessageProgressCurrent = Step * this.MessageProgressSubCountElements;
			this.MessageProgressSubTimePeriod = this.MessageProgressSubTimePeriodBase;
			this.MessageProgressSubTime = 0;
			this.StopwatchProgress.Reset();
			this.StopwatchProgress.Start();
			this.iMessagesProgress.AddMessage(this.MessageProgressHandle, this.MessageProgressCurrent, "torneTec.EIF.Datahandler.OpcodeParser.Progress.PrepareSystem", "Preparing System Emulator");
		}

		/// <summary>
		/// Same reset as the other overload, and it also records the start address so the message
		/// can show it together with the overall elapsed time.
		/// </summary>
		private void ProgressSet(int Step, ulong Address)
		{
			this.MessageProgressSubCount = 0;
			this.MessageProgressCurrent = Step * this.MessageProgressSubCountElements;
			this.MessageProgressSubTimePeriod = this.MessageProgressSubTimePeriodBase;
			this.MessageProgressSubTime = 0;
			this.StopwatchProgress.Reset();
			this.StopwatchProgress.Start();
			this.AddressCurrent = Address;
			this.iMessagesProgress.AddMessage(this.MessageProgressHandle, this.MessageProgressCurrent, "torneTec.EIF.Datahandler.OpcodeParser.Progress.PerformingParsing", "Parsing opcodes from 0x{0:X} ({1} ms)", Address, this.StopwatchOverall.ElapsedMilliseconds);
		}

		/// <summary>
		/// Parse calls this on every worklist pick, but a message is only sent once the progress
		/// stopwatch passes 2000 ms. Each report advances the sub-count by 15 only while the sum
		/// stays below 60, so the reported offsets go 15, 30 and 45 and then stay at 45. A step
		/// never reaches the next step's start this way. Example: step 2 starts at 120 and then
		/// reports 135, 150, 165, 165, and so on, until ProgressSet moves it to 180.
		/// </summary>
		private void ProgressUpdate(ulong address)
		{
			if (this.StopwatchProgress.ElapsedMilliseconds < this.MessageProgressSubTimePeriodBase)
			{
				return;
			}
			this.MessageProgressSubTime += this.MessageProgressSubTimePeriodBase;
			this.StopwatchProgress.Reset();
			this.StopwatchProgress.Start();
			if (this.MessageProgressSubCount + this.MessageProgressSubCountElementIncrement < this.MessageProgressSubCountElements)
			{
				this.MessageProgressSubCount += this.MessageProgressSubCountElementIncrement;
				this.MessageProgressSubTime = 0;
			}
			this.iMessagesProgress.AddMessage(this.MessageProgressHandle, this.MessageProgressCurrent + this.MessageProgressSubCount, "torneTec.EIF.Datahandler.OpcodeParser.Progress.PerformingParsing", "Parsing opcodes from 0x{0:X} ({1} ms)", address, this.StopwatchOverall.ElapsedMilliseconds);
		}

		/// <summary>
		/// Sends a final message at the full count so the bar ends complete, then blocks the
		/// calling thread for 500 ms before releasing the handle.
		/// </summary>
		private void ProgressRelease()
		{
			this.iMessagesProgress.AddMessage(this.MessageProgressHandle, this.MessageProgressCount, "torneTec.EIF.Datahandler.OpcodeParser.Progress.Finish", "Parsing opcodes done ({0} ms)", this.StopwatchOverall.ElapsedMilliseconds);
			this.StopwatchProgress.Stop();
			System.Threading.Thread.Sleep(500);
			this.iMessagesProgress.ReleaseProgressHandle(this.MessageProgressHandle);
		}

		/// <summary>
		/// Parse all addressable sections.
		/// </summary>
		/// <returns>
		/// First opcode of each parsed section.
		/// </returns>
		public IEnumerable<IObjectBase> ParseMultiple()
		{
			// Uses every top node of the addressable relation as a start address.
			return this.ParseMultiple(this.iRelAddressable.TopNodes);
		}

		public IEnumerable<IObjectBase> ParseMultiple(IEnumerable<IObjectBase> Addressable)
		{
			// Collects the results into a new list.
			return this.ParseMultiple(Addressable, new List<IObjectBase>());
		}

		/// <summary>
		/// Appends one entry per start to RetValue, in the order of Addressable. An entry is null
		/// when no opcode could be generated at that start. An empty Addressable returns RetValue
		/// unchanged, without opening a progress handle or touching the stopwatches.
		/// </summary>
		public IEnumerable<IObjectBase> ParseMultiple(IEnumerable<IObjectBase> Addressable, IList<IObjectBase> RetValue)
		{
			Handle.Get<torneTec.EIF.Datamanager.IFUndoRedo>();
			if (!Addressable.Any<IObjectBase>())
			{
				return RetValue;
			}
			// The stopwatches are reset per call, so the reported time covers only this call.
			this.StopwatchActionExecute.Reset();
			this.StopwatchActionPost.Reset();
			this.StopwatchActionPrepare.Reset();
			this.StopwatchGenerator.Reset();
			this.StopwatchFunctionReplay.Reset();
			this.StopwatchOverall.Reset();
			this.StopwatchOverall.Start();
			int step = 0;
			// The +1 reserves step 0 for system preparation, so the starts occupy steps 1 to n.
			this.ProgressInit(Addressable.Count<IObjectBase>() + 1);
			this.ProgressSet(step++);
			// Only on the first call: builds a chain of the standard, memory and emulation
			// processors. It runs every opcode prepare action and, if present, the SW module
			// action named SystemInitialization against that chain. CreateUnknownValues is true
			// only while these setup actions run.
			if (this.FirstRun)
			{
				List<IFunctionProcessor> functionProcessors = new List<IFunctionProcessor>();
				functionProcessors.Add(this.iFunctionProcessorStandard);
				functionProcessors.Add(this.iFunctionProcessorMemoryAccessor);
				functionProcessors.Add(this.iFunctionProcessorSystemEmulation);
				this.iFunctionProcessorOpcode = new FunctionProcessorConcatenate(functionProcessors);
				this.iFunctionProcessorSystemEmulation.CreateUnknownValues = true;
				foreach (IObjectBase opcodeActionPrepare in this.iRelOpcodeActionPrepare.TopNodes)
				{
					string actionText = this.iDatAction.GetValue(opcodeActionPrepare);
					ActionBase<ValueTypeUInt64> action = ActionExpression<ValueTypeUInt64>.GetAction(actionText);
					// The result is discarded; only the effects on the processors matter.
					action.GetValue(this.iFunctionProcessorOpcode, this.Flags);
				}
				IList<IObjectBase> swModuleActions = this.iRelSWModuleActions.TopNodes.ToList<IObjectBase>();
				// When several actions carry this name, only the first is run; when none does,
				// initialization is skipped.
				IObjectBase systemInitialization = swModuleActions.Where((IObjectBase o) => "SystemInitialization" == this.iDatName.GetValue(o)).FirstOrDefault<IObjectBase>();
				if (systemInitialization != null)
				{
					string initializationText = this.iDatAction.GetValue(systemInitialization);
					ActionBase<ValueTypeUInt64> initializationAction = ActionExpression<ValueTypeUInt64>.GetAction(initializationText);
					initializationAction.GetValue(this.iFunctionProcessorOpcode, this.Flags);
				}
				this.iFunctionProcessorSystemEmulation.CreateUnknownValues = false;
			}
			foreach (IObjectBase addressable in Addressable)
			{
				// Cleared on the first start, so every later call skips the setup block.
				if (this.FirstRun)
				{
					this.FirstRun = false;
				}
				this.ProgressSet(step++, this.iDatAddress.GetValue(addressable));
				IObjectBase firstOpcode = this.Parse(this.iDatAddress.GetValue(addressable));
				// Between starts, only STACK is reset and SP is written to 0. The rest of the
				// emulator state carries over into the next start.
				this.iFunctionProcessorSystemEmulation.Reset("STACK");
				this.iFunctionProcessorSystemEmulation.Write(this.iFunctionProcessorSystemEmulation, "SP", new List<ValueType>(), new ValueTypeUInt64(0L), this.Flags);
				RetValue.Add(firstOpcode);
			}
			this.StopwatchOverall.Stop();
			// The count is taken from the opcode tool's relation, not from this call's results.
			int opcodeCount = this.OpcodeTool.iRelOpcode2Opcode.TopNodes.Count<IObjectBase>();
			this.iMessages.AddMessage(MessageType.Comment, "OpcodeParser", "torneTec.EIF.Datahandler.OpcodeParser.Message.ParserElapsedTime.Overall", "Imported {1} opcodes in {0} ms", this.StopwatchOverall.ElapsedMilliseconds, opcodeCount);
			this.ProgressRelease();
			return RetValue;
		}

		/// <summary>
		/// Starts a top-level parse at level 0 with performReturnAction false. A Return opcode
		/// reached at this level therefore ends its path without running its execute or post
		/// actions.
		/// </summary>
		private IObjectBase Parse(ulong Address)
		{
			OpcodeParser.ParserTraceElement parserTraceElement = null;
			IObjectBase result = this.Parse(Address, 0uL, 0uL, false, this.BreakPoints, parserTraceElement);
			if (parserTraceElement != null)
			{
				if (parserTraceElement.HasErrorus)
				{
					OpcodeParser.ParserTraceElement.PrintErrorusTraceOpcodes(parserTraceElement.Call, "", this.iDatContent, this.iDatName);
				}
				parserTraceElement = null;
			}
			return result;
		}

		/// <summary>
		/// Worklist parse of one region. pendingAddresses maps each address still to visit to the
		/// opcodes leading there, and pendingSnapshots holds the emulator state to restore first.
		/// The inner loop decodes straight-line code, generating, linking and running each opcode,
		/// until it meets a parsed address, a failed generation, a Return or an unresolved next
		/// address. The outer loop then picks the next pending address. Skip targets inside a
		/// branch range wait in deferredAddresses until pending work runs out. It returns the first
		/// opcode reached, and restores the state captured at the first executed Return.
		/// </summary>
		private IObjectBase Parse(ulong Address, ulong Level, ulong LevelFunctionCall, bool performReturnAction, List<ulong> BreakPoints, OpcodeParser.ParserTraceElement TraceElement)
		{
			ulong opcodeCount = 0uL;
			List<IObjectBase> predecessors = null;
			IObjectBase result = null;
			SystemSnapshot returnSnapshot = null;
			Dictionary<ulong, SystemSnapshot> pendingSnapshots = new Dictionary<ulong, SystemSnapshot>();
			IObjectBase currentOpcode = null;
			// The lambda captures the variable currentOpcode, not its value. This processor
			// therefore always resolves to the opcode being handled at evaluation time.
			FunctionProcessorOpcode<ValueTypeUInt64> iFunctionProcessorOpcode = new FunctionProcessorOpcode<ValueTypeUInt64>(this.Handle, () => currentOpcode, this.Flags);
			Flags flags = (Flags)0;
			// Each Parse level has its own opcode processor. The emulation, memory and scratchpad
			// processors in this chain are shared with recursive calls and with ProcessFunction.
			IFunctionProcessor iFunctionProcessor = new FunctionProcessorConcatenate(new List<IFunctionProcessor>
			{
				this.iFunctionProcessorStandard,
				iFunctionProcessorOpcode,
				this.iFunctionProcessorSystemEmulation,
				this.iFunctionProcessorMemoryAccessor,
				this.iFunctionProcessorSystemScratchpad
			});
			Dictionary<ulong, List<IObjectBase>> pendingAddresses = new Dictionary<ulong, List<IObjectBase>>();
			pendingAddresses.Add(Address, new List<IObjectBase>());
			Dictionary<ulong, List<IObjectBase>> deferredAddresses = new Dictionary<ulong, List<IObjectBase>>();
			Dictionary<ulong, SystemSnapshot> deferredSnapshots = new Dictionary<ulong, SystemSnapshot>();
			// Maps each conditional branch's address to its positive target. Keys cannot repeat,
			// because an address is decoded at most once.
			Dictionary<ulong, ulong> branchRanges = new Dictionary<ulong, ulong>();
			while (true)
			{
				// With no pending work left, deferred targets move into pending. A target that is
				// already parsed is simply dropped. Otherwise it needs a snapshot: the one stored
				// at its own address, or else the one at the highest address below it. Example:
				// with snapshots at 0x1010 and 0x1030, a deferred 0x1040 uses 0x1030. With no such
				// snapshot the lookup yields key 0, and the target is dropped without being
				// queued.
				if (pendingAddresses.Count == 0)
				{
					// Iterates over a copy, because deferredAddresses is changed inside the loop.
					foreach (KeyValuePair<ulong, List<IObjectBase>> deferred in new Dictionary<ulong, List<IObjectBase>>(deferredAddresses))
					{
						Address = deferred.Key;
						ulong snapshotAddress = 0uL;
						if (!this.OpcodeList.ContainsKey(Address))
						{
							if (deferredSnapshots.ContainsKey(Address))
							{
								snapshotAddress = Address;
							}
							else
							{
								snapshotAddress = (from o in deferredSnapshots
								where o.Key < Address
								orderby o.Key
								select o).LastOrDefault<KeyValuePair<ulong, SystemSnapshot>>().Key;
							}
							if (snapshotAddress != 0uL)
							{
								// When the snapshot's owner is a parsed opcode, that opcode
								// becomes the only predecessor in place of the stored list.
								if (this.OpcodeList.ContainsKey(snapshotAddress))
								{
									IObjectBase item = this.OpcodeList[snapshotAddress];
									pendingAddresses.Add(Address, new List<IObjectBase>
									{
										item
									});
								}
								else
								{
									pendingAddresses.Add(Address, deferred.Value);
								}
								SystemSnapshot snapshot = deferredSnapshots[snapshotAddress];
								pendingSnapshots.Add(Address, snapshot);
							}
						}
						deferredAddresses.Remove(Address);
					}
					// Nothing left anywhere, so this call ends. The first Return's state, if one
					// was executed, is put back so the caller continues from it.
					if (pendingAddresses.Count == 0)
					{
						if (returnSnapshot != null)
						{
							this.iFunctionProcessorSystemEmulation.RestoreSnapShot(returnSnapshot);
						}
						return result;
					}
				}
				// Takes the first pending entry from a copy, because pending changes inside the
				// loop. An entry whose address is already parsed is only linked, and its snapshot
				// is discarded. The loop then moves to the next entry, or, when none remains,
				// drains deferred targets and either returns or takes the first newly pending
				// address. The break hands the chosen address to the inner loop.
				foreach (KeyValuePair<ulong, List<IObjectBase>> pending in new Dictionary<ulong, List<IObjectBase>>(pendingAddresses))
				{
					Address = pending.Key;
					predecessors = pending.Value;
					pendingAddresses.Remove(Address);
					if (this.OpcodeList.ContainsKey(Address))
					{
						if (pendingSnapshots.ContainsKey(Address))
						{
							pendingSnapshots.Remove(Address);
						}
						// The first opcode of this call can be one produced by an earlier parse.
						if (result == null)
						{
							result = this.OpcodeList[Address];
						}
						foreach (IObjectBase predecessor in predecessors)
						{
							this.iRelOpcode2Opcode.Add(this.OpcodeList[Address], predecessor);
						}
						if (pendingAddresses.Count != 0)
						{
							continue;
						}
						// Same drain as above, for the case where the last pending entry was
						// already parsed.
						foreach (KeyValuePair<ulong, List<IObjectBase>> deferred in new Dictionary<ulong, List<IObjectBase>>(deferredAddresses))
						{
							Address = deferred.Key;
							ulong snapshotAddress = 0uL;
							if (!this.OpcodeList.ContainsKey(Address))
							{
								if (deferredSnapshots.ContainsKey(Address))
								{
									snapshotAddress = Address;
								}
								else
								{
									snapshotAddress = (from o in deferredSnapshots
									where o.Key < Address
									orderby o.Key
									select o).LastOrDefault<KeyValuePair<ulong, SystemSnapshot>>().Key;
								}
								if (snapshotAddress != 0uL)
								{
									if (this.OpcodeList.ContainsKey(snapshotAddress))
									{
										IObjectBase item = this.OpcodeList[snapshotAddress];
										pendingAddresses.Add(Address, new List<IObjectBase>
										{
											item
										});
									}
									else
									{
										pendingAddresses.Add(Address, deferred.Value);
									}
									SystemSnapshot snapshot = deferredSnapshots[snapshotAddress];
									pendingSnapshots.Add(Address, snapshot);
								}
							}
							deferredAddresses.Remove(Address);
						}
						if (pendingAddresses.Count == 0)
						{
							if (returnSnapshot != null)
							{
								this.iFunctionProcessorSystemEmulation.RestoreSnapShot(returnSnapshot);
							}
							return result;
						}
						// This pick can itself be parsed already; the inner loop's first check
						// then links it and ends the path.
						Address = pendingAddresses.Keys.First<ulong>();
						predecessors = pendingAddresses[Address];
						pendingAddresses.Remove(Address);
					}
					// The address starts from the emulator state saved when it was queued. Entries
					// without a snapshot continue from the current state.
					if (pendingSnapshots.ContainsKey(Address))
					{
						this.iFunctionProcessorSystemEmulation.RestoreCopySnapShot(pendingSnapshots[Address]);
						pendingSnapshots.Remove(Address);
					}
					break;
				}
				this.ProgressUpdate(Address);
				while (true)
				{
					// Reaching a parsed address joins two paths: the predecessors are linked and
					// this path stops.
					if (this.OpcodeList.ContainsKey(Address))
					{
						foreach (IObjectBase predecessor in predecessors)
						{
							this.iRelOpcode2Opcode.Add(this.OpcodeList[Address], predecessor);
						}
						break;
					}
					// result takes the first generated value, even when it is null.
					currentOpcode = this.iGenOpcode.Generate<IObjectBase>(Address);
					if (result == null)
					{
						result = currentOpcode;
					}
					if (currentOpcode == null)
					{
						break;
					}
					// Registered before any action runs, so that recursive parses and replays
					// treat this address as parsed.
					this.OpcodeList.Add(Address, currentOpcode);
					foreach (IObjectBase predecessor in predecessors)
					{
						this.iRelOpcode2Opcode.Add(currentOpcode, predecessor);
					}
					// predecessors is reused for the next straight-line address and holds only
					// this opcode. It may be the list taken out of pendingAddresses, which no
					// longer references it.
					predecessors.Clear();
					predecessors.Add(currentOpcode);
					opcodeCount += 1uL;
					// Depth guard: beyond 250 nested calls, the opcode is still registered and
					// linked, but none of its actions run, and this call returns at once.
					if (Level > 250uL)
					{
						if (returnSnapshot != null)
						{
							this.iFunctionProcessorSystemEmulation.RestoreSnapShot(returnSnapshot);
						}
						return result;
					}
					ActionBase<ValueTypeUInt64> actionPrepare = (ActionBase<ValueTypeUInt64>)this.iDatActionPrepareAction.GetValue(currentOpcode);
					ActionBase<ValueTypeUInt64> actionExecute = (ActionBase<ValueTypeUInt64>)this.iDatActionExecuteAction.GetValue(currentOpcode);
					ActionBase<ValueTypeUInt64> actionPost = (ActionBase<ValueTypeUInt64>)this.iDatActionPostAction.GetValue(currentOpcode);
					flags = (Flags)this.iDatOpcodeFlags.GetValue(currentOpcode);
					this.StopwatchActionPrepare.Start();
					// Prepare runs before the flags choose the path, so the target expressions
					// below see its effects.
					ValueType actionResult = actionPrepare.GetValue(iFunctionProcessor, this.Flags);
					this.StopwatchActionPrepare.Stop();
					if (TraceElement != null)
					{
						TraceElement.ActionPrepare = actionPrepare.ToString("s");
					}
					// The ! operator on ValueType is the failure test throughout. A failing action
					// only marks the trace; it does not stop parsing.
					if (!actionResult && TraceElement != null)
					{
						TraceElement.IsErrorus = true;
					}
					// Both targets are queued before execute and post run. Each gets this opcode
					// as predecessor and a snapshot taken right after prepare. An address that is
					// already pending keeps its first snapshot and only gains this predecessor.
					if ((flags & OpcodeFlags.BranchConditional) > (Flags)0)
					{
						ValueType addressNegative = this.ActionOpcodeNextNegative.GetValue(iFunctionProcessor, this.Flags);
						SystemSnapshot branchSnapshot = this.iFunctionProcessorSystemEmulation.GetSnapShot();
						// Without a negative target, nothing is queued for it and the positive
						// side is still handled.
						if (!addressNegative)
						{
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						else if (pendingAddresses.ContainsKey((ulong)addressNegative))
						{
							if (!pendingAddresses[(ulong)addressNegative].Contains(currentOpcode))
							{
								pendingAddresses[(ulong)addressNegative].Add(currentOpcode);
							}
							if (!pendingSnapshots.ContainsKey((ulong)addressNegative))
							{
								pendingSnapshots.Add((ulong)addressNegative, branchSnapshot);
							}
						}
						else
						{
							pendingAddresses.Add((ulong)addressNegative, new List<IObjectBase>
							{
								currentOpcode
							});
							if (!pendingSnapshots.ContainsKey((ulong)addressNegative))
							{
								pendingSnapshots.Add((ulong)addressNegative, branchSnapshot);
							}
						}
						ValueType addressPositive = this.ActionOpcodeNextPositive.GetValue(iFunctionProcessor, this.Flags);
						// The positive target falls back to the plain next address. When that also
						// fails, the path ends with only the negative target queued.
						if (!addressPositive)
						{
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
							addressPositive = this.ActionOpcodeNext.GetValue(iFunctionProcessor, this.Flags);
						}
						if (!addressPositive)
						{
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
							break;
						}
						if (pendingAddresses.ContainsKey((ulong)addressPositive))
						{
							if (!pendingAddresses[(ulong)addressPositive].Contains(currentOpcode))
							{
								pendingAddresses[(ulong)addressPositive].Add(currentOpcode);
							}
							if (!pendingSnapshots.ContainsKey((ulong)addressPositive))
							{
								pendingSnapshots.Add((ulong)addressPositive, branchSnapshot);
							}
						}
						else
						{
							pendingAddresses.Add((ulong)addressPositive, new List<IObjectBase>
							{
								currentOpcode
							});
							if (!pendingSnapshots.ContainsKey((ulong)addressPositive))
							{
								pendingSnapshots.Add((ulong)addressPositive, branchSnapshot);
							}
						}
						if (actionExecute != null)
						{
							this.StopwatchActionExecute.Start();
							actionResult = actionExecute.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionExecute.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionExecute = actionExecute.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						if (actionPost != null)
						{
							this.StopwatchActionPost.Start();
							actionResult = actionPost.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionPost.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionPost = actionPost.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						// After execute and post, the emulated PC decides which target is followed
						// inline. A PC equal to the negative target follows that one, any other
						// valid PC follows the positive target, and an invalid PC follows the
						// negative target. Example: negative 0x1004, positive 0x1040 and PC 0x1004
						// continue at 0x1004, while 0x1040 stays queued with its snapshot.
						ValueType addressPC = this.ActionPC.GetValue(iFunctionProcessor, this.Flags);
						if (!addressPC || !addressPositive)
						{
							addressPC = addressNegative;
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						else
						{
							addressPC = ((addressPC == addressNegative) ? addressNegative : addressPositive);
						}
						if ((bool)addressPositive)
						{
							branchRanges.Add(Address, (ulong)addressPositive);
						}
						// PC is forced to the chosen target so the emulator agrees with the path
						// being followed.
						this.ActionPC.SetValue(iFunctionProcessor, addressPC, this.Flags);
						Address = (ulong)addressPC;
						// When the chosen target is pending, it is taken back out with its
						// predecessor list and its snapshot is dropped. This path then continues
						// with the live emulator state.
						if (pendingAddresses.ContainsKey(Address))
						{
							predecessors = pendingAddresses[Address];
							pendingAddresses.Remove(Address);
							pendingSnapshots.Remove(Address);
						}
					}
					else if ((flags & OpcodeFlags.Call) > (Flags)0)
					{
						// SP and a snapshot are taken before execute, so a call that leaves SP
						// changed can be rolled back. The target is the next address, and the
						// continuation is the skip address.
						ulong stackPointer = (ulong)ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "SP", this.Flags);
						SystemSnapshot callSnapshot = this.iFunctionProcessorSystemEmulation.GetSnapShot();
						if (actionExecute != null)
						{
							this.StopwatchActionExecute.Start();
							actionResult = actionExecute.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionExecute.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionExecute = actionExecute.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						if (actionPost != null)
						{
							this.StopwatchActionPost.Start();
							actionResult = actionPost.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionPost.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionPost = actionPost.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						ValueType addressCall = this.ActionOpcodeNext.GetValue(iFunctionProcessor, this.Flags);
						ValueType addressSkip = this.ActionOpcodeSkip.GetValue(iFunctionProcessor, this.Flags);
						if (!addressCall)
						{
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						else if (this.OpcodeList.ContainsKey((ulong)addressCall))
						{
							this.iRelOpcode2Opcode.Add(this.OpcodeList[(ulong)addressCall], currentOpcode);
							this.ProcessFunction((ulong)addressCall, (ulong)addressSkip, 0uL);
							ulong stackPointerAfter = (ulong)ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "SP", this.Flags);
							// A call that ends with a different SP than before is rolled back to
							// the pre-call snapshot, and PC is set to AddressSkip by an
							// expression.
							if (stackPointerAfter != stackPointer)
							{
								this.iFunctionProcessorSystemEmulation.RestoreSnapShot(callSnapshot);
								ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "PC = AddressSkip", this.Flags);
							}
						}
						else
						{
							// A new callee is parsed recursively at Level + 1 with
							// performReturnAction true. Its Return therefore runs, and its state
							// at that Return is restored before this line continues.
							IObjectBase calledOpcode = this.Parse((ulong)addressCall, Level + 1uL, LevelFunctionCall + 1uL, true, BreakPoints, TraceElement);
							this.iRelOpcode2Opcode.Add(calledOpcode, currentOpcode);
							if (calledOpcode == null)
							{
								// Only SP is reset, by evaluating an assignment built from the
								// saved value, for example "SP = 4096".
								ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "SP = " + stackPointer.ToString(), this.Flags);
							}
							else
							{
								ulong stackPointerAfter = (ulong)ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "SP", this.Flags);
								if (stackPointerAfter != stackPointer)
								{
									this.iFunctionProcessorSystemEmulation.RestoreSnapShot(callSnapshot);
									ActionExpression<ValueTypeUInt64>.GetValue(this.iFunctionProcessorSystemEmulation, "PC = AddressSkip", this.Flags);
								}
							}
							if (TraceElement != null && !TraceElement.HasErrorus)
							{
								TraceElement.Call = null;
							}
						}
						// The path continues at the skip address. If that fails, it continues at
						// the opcode's byte length past its own address; for example, a 3-byte
						// call at 0x2000 continues at 0x2003.
						if (!addressSkip)
						{
							IList<byte> content = this.iDatContent.GetValue(currentOpcode);
							Address += (ulong)content.Count;
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						else
						{
							Address = (ulong)addressSkip;
						}
					}
					else if ((flags & OpcodeFlags.Return) > (Flags)0)
					{
						// At the top level a Return ends the path without running its actions. In
						// a nested parse it runs them, and only the first Return reached captures
						// the state that is restored at exit.
						if (!performReturnAction)
						{
							break;
						}
						if (actionExecute != null)
						{
							this.StopwatchActionExecute.Start();
							actionResult = actionExecute.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionExecute.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionExecute = actionExecute.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						if (actionPost != null)
						{
							this.StopwatchActionPost.Start();
							actionResult = actionPost.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionPost.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionPost = actionPost.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						if (returnSnapshot == null)
						{
							returnSnapshot = this.iFunctionProcessorSystemEmulation.GetSnapShot();
						}
						break;
					}
					else
					{
						if (actionExecute != null)
						{
							this.StopwatchActionExecute.Start();
							actionResult = actionExecute.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionExecute.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionExecute = actionExecute.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						if (actionPost != null)
						{
							this.StopwatchActionPost.Start();
							actionResult = actionPost.GetValue(iFunctionProcessor, this.Flags);
							this.StopwatchActionPost.Stop();
							if (TraceElement != null)
							{
								TraceElement.ActionPost = actionPost.ToString("s");
							}
							if (!actionResult && TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
						}
						// When any bit of mask 0x111 is set, the skip target is examined. It is
						// deferred only when some branch range strictly encloses it and it is not
						// parsed, pending or deferred yet. Example: a branch at 0x1000 with
						// positive target 0x1080 makes skip target 0x1040 deferred, but not 0x1080
						// itself.
						if (((uint)flags & 0x111u) > 0u)
						{
							ValueType addressSkip = this.ActionOpcodeSkip.GetValue(iFunctionProcessor, this.Flags);
							if (!addressSkip)
							{
								if (TraceElement != null)
								{
									TraceElement.IsErrorus = true;
								}
							}
							else if (branchRanges.Any<KeyValuePair<ulong, ulong>>() && !this.OpcodeList.ContainsKey((ulong)addressSkip) && !pendingAddresses.ContainsKey((ulong)addressSkip) && !deferredAddresses.ContainsKey((ulong)addressSkip) && branchRanges.Where((KeyValuePair<ulong, ulong> o) => o.Key < (ulong)addressSkip && o.Value > (ulong)addressSkip).Any<KeyValuePair<ulong, ulong>>())
							{
								deferredAddresses.Add((ulong)addressSkip, new List<IObjectBase>
								{
									currentOpcode
								});
								// A snapshot is kept only when both bits of mask 0x101 are set. It
								// is keyed by this opcode's own address, not the skip target,
								// which is why the drain looks for the closest snapshot at or
								// below a deferred address. Example: flags 0x011 pass the 0x111
								// test, but 0x011 & 0x101 is 0x001, so no snapshot is kept.
								if (0x101u == ((uint)flags & 0x101u))
								{
									SystemSnapshot skipSnapshot = this.iFunctionProcessorSystemEmulation.GetSnapShot();
									deferredSnapshots.Add(Address, skipSnapshot);
								}
							}
						}
						// An unresolved next address ends this straight-line path.
						ValueType addressNext = this.ActionOpcodeNext.GetValue(iFunctionProcessor, this.Flags);
						if (!addressNext)
						{
							if (TraceElement != null)
							{
								TraceElement.IsErrorus = true;
							}
							break;
						}
						Address = (ulong)addressNext;
					}
				}
			}
		}

		/// <summary>
		/// Replays parsed opcodes from Address on the shared emulator without generating or linking
		/// anything. Each opcode runs its prepare, execute and post actions in turn, and the
		/// emulated PC is followed. It stops on an invalid PC, a PC that does not move, a Return,
		/// reaching AddressEnd, an address missing from OpcodeList, or too many visits or nested
		/// calls.
		/// </summary>
		private void ProcessFunction(ulong Address, ulong AddressEnd, ulong Level)
		{
			Dictionary<ulong, ulong> visitCount = new Dictionary<ulong, ulong>();
			ulong loopCount = 0uL;
			IObjectBase currentOpcode = null;
			// Bound to this method's own currentOpcode, so actions resolve to the opcode being
			// replayed.
			FunctionProcessorOpcode<ValueTypeUInt64> iFunctionProcessorOpcode = new FunctionProcessorOpcode<ValueTypeUInt64>(this.Handle, () => currentOpcode, this.Flags);
			Flags flags = (Flags)0;
			IFunctionProcessor iFunctionProcessor = new FunctionProcessorConcatenate(new List<IFunctionProcessor>
			{
				this.iFunctionProcessorStandard,
				iFunctionProcessorOpcode,
				this.iFunctionProcessorSystemEmulation,
				this.iFunctionProcessorMemoryAccessor,
				this.iFunctionProcessorSystemScratchpad
			});
			if (Level > 1000uL)
			{
				return;
			}
			if (!this.OpcodeList.ContainsKey(Address))
			{
				return;
			}
			currentOpcode = this.OpcodeList[Address];
			while (currentOpcode != null)
			{
				// The first visit stores 0, and later visits add 1 after the check. An address
				// therefore runs at most 1002 times before the replay gives up.
				if (!visitCount.ContainsKey(Address))
				{
					visitCount.Add(Address, 0uL);
				}
				else
				{
					if (visitCount[Address] > 1000uL)
					{
						return;
					}
					visitCount[Address] = visitCount[Address] + 1uL;
				}
				ActionBase<ValueTypeUInt64> actionPrepare = (ActionBase<ValueTypeUInt64>)this.iDatActionPrepareAction.GetValue(currentOpcode);
				ActionBase<ValueTypeUInt64> actionExecute = (ActionBase<ValueTypeUInt64>)this.iDatActionExecuteAction.GetValue(currentOpcode);
				ActionBase<ValueTypeUInt64> actionPost = (ActionBase<ValueTypeUInt64>)this.iDatActionPostAction.GetValue(currentOpcode);
				flags = (Flags)this.iDatOpcodeFlags.GetValue(currentOpcode);
				if (actionPrepare != null)
				{
					actionPrepare.GetValue(iFunctionProcessor, this.Flags);
				}
				if (actionExecute != null)
				{
					actionExecute.GetValue(iFunctionProcessor, this.Flags);
				}
				if (actionPost != null)
				{
					actionPost.GetValue(iFunctionProcessor, this.Flags);
				}
				ValueType addressPC = this.ActionPC.GetValue(iFunctionProcessor, this.Flags);
				ValueType addressSkip = this.ActionOpcodeSkip.GetValue(iFunctionProcessor, this.Flags);
				if (!addressPC)
				{
					return;
				}
				// A PC that stays on the same opcode would repeat forever, so the replay stops.
				if ((ulong)addressPC == Address)
				{
					return;
				}
				Address = (ulong)addressPC;
				// PC already points at the callee. The nested replay keeps this AddressEnd, stops
				// at 250 levels, and is followed by the skip address read before it.
				if ((flags & OpcodeFlags.Call) > (Flags)0)
				{
					if (Level > 250uL)
					{
						return;
					}
					this.ProcessFunction(Address, AddressEnd, Level + 1uL);
					Address = (ulong)addressSkip;
				}
				// The increment sits after &&, so only conditional branches are counted against
				// MaxLoopCount.
				if ((flags & OpcodeFlags.BranchConditional) > (Flags)0 && (loopCount += 1uL) > this.MaxLoopCount)
				{
					return;
				}
				if ((flags & OpcodeFlags.Return) > (Flags)0)
				{
					return;
				}
				// For a replay started by Parse, AddressEnd is the call's skip address, where the
				// caller continues.
				if (AddressEnd == Address)
				{
					return;
				}
				if (this.OpcodeList.ContainsKey(Address))
				{
					currentOpcode = this.OpcodeList[Address];
				}
				else
				{
					currentOpcode = null;
				}
			}
		}

		/// <summary>
		/// Store unknown opcode for later analysing
		/// </summary>
		/// <param name="iObjectOpcode">Opcode to store</param>
		private void StoreUnknownOpcode(IObjectBase iObjectOpcode)
		{
			// Byte array keys are compared by reference in a Dictionary, so equal content is found
			// by scanning every key. Bytes are compared from the last one down, and index reaching
			// 0 means all bytes match; an empty code matches any empty key at once.
			byte[] code = this.iDatContent.GetValue(iObjectOpcode).ToArray<byte>();
			foreach (byte[] storedCode in this.UnknownOpcodesDatabase.Keys)
			{
				if (code.Length == storedCode.Length)
				{
					int index = code.Length;
					while (index > 0 && code[index - 1] == storedCode[index - 1])
					{
						index--;
					}
					// A content match returns early only when this object is not listed yet.
					if (index == 0 && !this.UnknownOpcodesDatabase[storedCode].Contains(iObjectOpcode))
					{
						this.UnknownOpcodesDatabase[storedCode].Add(iObjectOpcode);
						return;
					}
				}
			}
			this.UnknownOpcodesDatabase.Add(code, new List<IObjectBase>
			{
				iObjectOpcode
			});
		}

		/// <summary>
		/// List unknown opcodes.
		/// </summary>
		/// <returns>Message to display.</returns>
		private string UnknownOpcodeList()
		{
			// Each entry yields one line: the first opcode's name, its bytes as two-digit hex, and
			// how many opcodes share them. Every line starts with a newline, so a non-empty result
			// begins with one and an empty database gives an empty string.
			string text = "";
			foreach (byte[] code in this.UnknownOpcodesDatabase.Keys)
			{
				string line = string.Concat(new string[]
				{
					"Name: ",
					this.iDatName.GetValue(this.UnknownOpcodesDatabase[code].First<IObjectBase>()),
					" Code: ",
					ArrayHandler.ArrayToString<byte>(code, "", (byte C) => C.ToString("X2")),
					" Count: ",
					this.UnknownOpcodesDatabase[code].Count.ToString()
				});
				text = text + "\n" + line;
			}
			return text;
		}

		public override string ToString()
		{
			return "torneTec_EIF_Datahandler_OpcodeParser";
		}

		/// <summary>
		/// Clone of the container passed to Initialize; used to build the opcode processors and for
		/// lookups during parsing.
		/// </summary>
		private TorneTec.Hbc.Data.Container Handle;

		/// <summary>
		/// Clone of the flags container, passed to every action evaluation.
		/// </summary>
		private TorneTec.Hbc.Data.Container Flags;

		private TorneTec.Hbc.Data.Access Access;

		private TorneTec.Hbc.Data.IRelationAccessor iRelAddressable;

		/// <summary>
		/// Opcode-to-predecessor links, added as Add(opcode, predecessor), including call links
		/// from callee to caller.
		/// </summary>
		private TorneTec.Hbc.Data.IRelationAccessor iRelOpcode2Opcode;

		private TorneTec.Hbc.Data.IRelationAccessor iRelMemory;

		private TorneTec.Hbc.Data.IRelationAccessor iRelOpcodeActionPrepare;

		private TorneTec.Hbc.Data.IRelationAccessor iRelSWModuleActions;

		/// <summary>
		/// Creates the opcode object for an address; a null result ends the current path.
		/// </summary>
		private TorneTec.Hbc.Data.IGenerator<TorneTec.Hbc.Data.IObjectBase> iGenOpcode;

		private TorneTec.Hbc.Data.IDataAccessor<ulong> iDatAddress;

		private TorneTec.Hbc.Data.IDataAccessor<IList<byte>> iDatContent;

		private TorneTec.Hbc.Data.IDataAccessor<uint> iDatOpcodeFlags;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatName;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatAction;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionPrepare;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionExecute;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionConditionPositive;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionConditionNegative;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionPost;

		private TorneTec.Hbc.Data.IDataAccessor<string> iDatActionSkip;

		/// <summary>
		/// Precompiled action objects stored on each opcode; they are cast to ActionBase where
		/// used.
		/// </summary>
		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionPrepareAction;

		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionExecuteAction;

		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionConditionPositiveAction;

		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionConditionNegativeAction;

		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionPostAction;

		private TorneTec.Hbc.Data.IDataAccessor<object> iDatActionSkipAction;

		private IFunctionProcessor iFunctionProcessorStandard;

		private FunctionProcessorValueContainer<ValueTypeUInt64> iFunctionProcessorSystemEmulation;

		/// <summary>
		/// A second value container, chained after memory in every parsing and replay processor.
		/// </summary>
		private FunctionProcessorValueContainer<ValueTypeUInt64> iFunctionProcessorSystemScratchpad;

		private IFunctionProcessor iFunctionProcessorMemoryAccessor;

		/// <summary>
		/// Chain used only for the one-time setup actions in ParseMultiple.
		/// </summary>
		private IFunctionProcessor iFunctionProcessorOpcode;

		private ActionBase<ValueTypeUInt64> ActionOpcodeNext;

		private ActionBase<ValueTypeUInt64> ActionOpcodeNextPositive;

		private ActionBase<ValueTypeUInt64> ActionOpcodeNextNegative;

		private ActionBase<ValueTypeUInt64> ActionOpcodeSkip;

		private ActionBase<ValueTypeUInt64> ActionPC;

		private ActionBase<ValueTypeUInt64> ActionAddressMemRead;

		private ActionBase<ValueTypeUInt64> ActionSizeMemRead;

		private ActionBase<ValueTypeUInt64> ActionAddressMemWrite;

		private ActionBase<ValueTypeUInt64> ActionSizeMemWrite;

		private Interfaces.IFMessagesProgress iMessagesProgress;

		private Interfaces.IFMessages iMessages;

		private torneTec.EIF.Tools.Base.Tool BaseTool;

		private torneTec.EIF.Tools.Opcode.Tool OpcodeTool;

		/// <summary>
		/// Handle returned by the progress sink, valid between ProgressInit and ProgressRelease.
		/// </summary>
		private int MessageProgressHandle;

		/// <summary>
		/// Progress value of the current step's start, that is, step times 60.
		/// </summary>
		private int MessageProgressCurrent;

		/// <summary>
		/// Offset within the current step, raised in steps of 15 and kept below 60.
		/// </summary>
		private int MessageProgressSubCount;

		private int MessageProgressSubTime;

		/// <summary>
		/// Total progress units of the run, sent by ProgressRelease.
		/// </summary>
		private int MessageProgressCount;

		private ulong AddressCurrent;

		/// <summary>
		/// After a destination has been calculated the opcode is placed in the list.
		/// </summary>
		private Dictionary<ulong, IObjectBase> OpcodeList = new Dictionary<ulong, IObjectBase>();

		/// <summary>
		/// Times the interval since the last progress report; ProgressSet and ProgressUpdate
		/// restart it.
		/// </summary>
		private Stopwatch StopwatchProgress = new Stopwatch();

		private Stopwatch StopwatchOverall = new Stopwatch();

		private Stopwatch StopwatchGenerator = new Stopwatch();

		private Stopwatch StopwatchActionPrepare = new Stopwatch();

		private Stopwatch StopwatchActionExecute = new Stopwatch();

		private Stopwatch StopwatchActionPost = new Stopwatch();

		private Stopwatch StopwatchFunctionReplay = new Stopwatch();

		private List<OpcodeParser.ParserTraceElement> ErrorusFunctions = new List<OpcodeParser.ParserTraceElement>();

		/// <summary>
		/// Conditional branches allowed per replay level: uint.MaxValue, that is 4294967295, held
		/// in a ulong.
		/// </summary>
		private ulong MaxLoopCount = uint.MaxValue;

		/// <summary>
		/// Filled by GetOpcodeInformation, keyed by opcode name.
		/// </summary>
		private Dictionary<string, OpcodeParser.OpcodeInformation> OpcodeInformationCache = new Dictionary<string, OpcodeParser.OpcodeInformation>();

		/// <summary>
		/// True until ParseMultiple has run its setup with a non-empty list.
		/// </summary>
		private bool FirstRun = true;

		/// <summary>
		/// Sub-step size: at 60 units per step, a step can advance at most three times.
		/// </summary>
		private int MessageProgressSubCountElementIncrement = 15;

		private int MessageProgressSubCountElements = 60;

		private int MessageProgressSubTimePeriod = 2000;

		/// <summary>
		/// Milliseconds between progress reports in ProgressUpdate.
		/// </summary>
		private int MessageProgressSubTimePeriodBase = 2000;

		private List<ulong> BreakPoints = new List<ulong>();

		/// <summary>
		/// Keyed by byte array reference, so StoreUnknownOpcode compares content itself.
		/// </summary>
		private Dictionary<byte[], List<IObjectBase>> UnknownOpcodesDatabase = new Dictionary<byte[], List<IObjectBase>>();

		/// <summary>
		/// Bundle of an opcode's name, flags and compiled actions. An action text is compiled only
		/// when it differs from the empty string; otherwise the field stays null. ToString gives
		/// the name.
		/// </summary>
		private class OpcodeInformation
		{
			public OpcodeInformation(string Name, string ActionPrepare, string ActionExecute, string ActionPost, string ActionSkip, string ActionConditionPositive, string ActionConditionNegative, Flags Flags)
			{
				this.Name = Name;
				if ("" != ActionPrepare)
				{
					this.ActionPrepare = ActionExpression<ValueTypeUInt64>.GetAction(ActionPrepare);
				}
				if ("" != ActionExecute)
				{
					this.ActionExecute = ActionExpression<ValueTypeUInt64>.GetAction(ActionExecute);
				}
				if ("" != ActionPost)
				{
					this.ActionPost = ActionExpression<ValueTypeUInt64>.GetAction(ActionPost);
				}
				if ("" != ActionSkip)
				{
					this.ActionSkip = ActionExpression<ValueTypeUInt64>.GetAction(ActionSkip);
				}
				if ("" != ActionConditionPositive)
				{
					this.ActionConditionPositive = ActionExpression<ValueTypeUInt64>.GetAction(ActionConditionPositive);
				}
				if ("" != ActionConditionNegative)
				{
					this.ActionConditionNegative = ActionExpression<ValueTypeUInt64>.GetAction(ActionConditionNegative);
				}
				this.Flags = Flags;
			}

			public override string ToString()
			{
				return this.Name;
			}

			public readonly ActionBase<ValueTypeUInt64> ActionPrepare;

			public readonly ActionBase<ValueTypeUInt64> ActionExecute;

			public readonly ActionBase<ValueTypeUInt64> ActionPost;

			public readonly ActionBase<ValueTypeUInt64> ActionSkip;

			public readonly ActionBase<ValueTypeUInt64> ActionConditionPositive;

			public readonly ActionBase<ValueTypeUInt64> ActionConditionNegative;

			public readonly Flags Flags;

			public readonly string Name = "";
		}

		/// <summary>
		/// Node of a trace tree. Next and Before chain the elements of one function in order. Call
		/// points from an element to the first element of the trace it called, and Callee points
		/// from every element of that called trace back to the calling element. HasErrorus marks
		/// elements whose failure flag was spread up from below.
		/// </summary>
		private class ParserTraceElement
		{
			/// <summary>
			/// A first element hangs below Before as its Call and takes Before as its Callee. Any
			/// other element is appended after Before and inherits Before's Callee, so a whole
			/// called sequence shares one calling element.
			/// </summary>
			public ParserTraceElement(OpcodeParser.ParserTraceElement Before, bool IsFirstInFunction, bool IsBreakpoint)
			{
				this.Next = null;
				this.IsBreakpoint = IsBreakpoint;
				if (IsFirstInFunction)
				{
					this.Before = null;
					this.Next = null;
					this.Callee = Before;
					if (Before != null)
					{
						Before.Call = this;
						return;
					}
				}
				else
				{
					this.Before = Before;
					this.Next = null;
					this.Call = null;
					this.Callee = (Before != null) ? Before.Callee : null;
					if (Before != null)
					{
						Before.Next = this;
					}
				}
			}

			public bool IsErrorus
			{
				get
				{
					return this.IsErrorus_;
				}
				// Setting true climbs the Callee chain. For each calling element it flags that
				// element's Call and the element itself, and stops at the first calling element
				// already flagged. Setting false clears only this element.
				set
				{
					this.IsErrorus_ = value;
					if (this.IsErrorus_)
					{
						for (OpcodeParser.ParserTraceElement callee = this.Callee; callee != null; callee = callee.Callee)
						{
							callee.Call.HasErrorus = true;
							if (callee.HasErrorus)
							{
								return;
							}
							callee.HasErrorus = true;
						}
					}
				}
			}

			/// <summary>
			/// Prints from the given element with no indentation.
			/// </summary>
			public static void PrintParserTraceOpcodes(OpcodeParser.ParserTraceElement ParserTraceElement, IDataAccessor<IList<byte>> iDatContent, IDataAccessor<string> iDatName)
			{
				OpcodeParser.ParserTraceElement.PrintErrorusTraceOpcodes(ParserTraceElement, "", iDatContent, iDatName);
			}

			/// <summary>
			/// Walks the Next chain and prints one line per element: generation failure,
			/// breakpoint, failed (with its action texts split at ';' into indented lines), or OK.
			/// It descends into a Call only when that Call is flagged, adding four spaces of
			/// indentation per level.
			/// </summary>
			public static void PrintErrorusTraceOpcodes(OpcodeParser.ParserTraceElement ParserTraceElement, string prefix, IDataAccessor<IList<byte>> iDatContent, IDataAccessor<string> iDatName)
			{
				while (ParserTraceElement != null)
				{
					if (ParserTraceElement.iObjectOpcode == null)
					{
						Console.WriteLine(prefix + "0x0{0:X}: null: Not able to generate opcode", ParserTraceElement.Address);
					}
					else
					{
						if (ParserTraceElement.IsBreakpoint)
						{
							Console.WriteLine(prefix + "0x0{0:X}: 0x{1}: {2} <== Break", ParserTraceElement.Address, ArrayHandler.ArrayToString<byte>(iDatContent.GetValue(ParserTraceElement.iObjectOpcode), "", (byte C) => C.ToString("X2")), iDatName.GetValue(ParserTraceElement.iObjectOpcode));
						}
						else
						{
							if (ParserTraceElement.IsErrorus)
							{
								Console.WriteLine(prefix + "0x0{0:X}: 0x{1}: {2} <== Failed", ParserTraceElement.Address, ArrayHandler.ArrayToString<byte>(iDatContent.GetValue(ParserTraceElement.iObjectOpcode), "", (byte C) => C.ToString("X2")), iDatName.GetValue(ParserTraceElement.iObjectOpcode));
								Console.WriteLine(prefix + "ActionPrepare:\n{0}", prefix + "  " + ParserTraceElement.ActionPrepare.Replace("  ", " ").Replace("; ", ";").Replace(";", "\n" + prefix + "  "));
								Console.WriteLine(prefix + "ActionExecute:\n{0}", prefix + "  " + ParserTraceElement.ActionExecute.Replace("  ", " ").Replace("; ", ";").Replace(";", "\n" + prefix + "  "));
								Console.WriteLine(prefix + "ActionPost:\n{0}", prefix + "  " + ParserTraceElement.ActionPost.Replace("  ", " ").Replace("; ", ";").Replace(";", "\n" + prefix + "  "));
							}
							else
							{
								Console.WriteLine(prefix + "0x0{0:X}: 0x{1}: {2} <== OK", ParserTraceElement.Address, ArrayHandler.ArrayToString<byte>(iDatContent.GetValue(ParserTraceElement.iObjectOpcode), "", (byte C) => C.ToString("X2")), iDatName.GetValue(ParserTraceElement.iObjectOpcode));
								Console.WriteLine(prefix + "ActionPrepare:\n{0}", prefix + "  " + ParserTraceElement.ActionPrepare.Replace("  ", " ").Replace("; ", ";").Replace(";", ";\n" + prefix + "  "));
								Console.WriteLine(prefix + "ActionExecute:\n{0}", prefix + "  " + ParserTraceElement.ActionExecute.Replace("  ", " ").Replace("; ", ";").Replace(";", "\n" + prefix + "  "));
								Console.WriteLine(prefix + "ActionPost:\n{0}", prefix + "  " + ParserTraceElement.ActionPost.Replace("  ", " ").Replace("; ", ";").Replace(";", "\n" + prefix + "  "));
							}
						}
					}
					// Whether or not the Call was printed, the walk continues with Next at the
					// current level.
					if (ParserTraceElement.Call == null)
					{
						ParserTraceElement = ParserTraceElement.Next;
					}
					else
					{
						if (ParserTraceElement.Call.HasErrorus)
						{
							OpcodeParser.ParserTraceElement.PrintErrorusTraceOpcodes(ParserTraceElement.Call, prefix + "    ", iDatContent, iDatName);
						}
						ParserTraceElement = ParserTraceElement.Next;
					}
				}
			}

			/// <summary>
			/// Address of the traced opcode, printed in hex.
			/// </summary>
			public ulong Address;

			public IObjectBase iObjectOpcode;

			public OpcodeParser.ParserTraceElement Next;

			public readonly OpcodeParser.ParserTraceElement Before;

			/// <summary>
			/// First element of the trace this element called, or null.
			/// </summary>
			public OpcodeParser.ParserTraceElement Call;

			/// <summary>
			/// Calling element for every element of a called trace; null at the top.
			/// </summary>
			public readonly OpcodeParser.ParserTraceElement Callee;

			private bool IsErrorus_;

			/// <summary>
			/// Set by IsErrorus propagation on calling elements and on the first element of their
			/// calls; decides which calls get printed.
			/// </summary>
			public bool HasErrorus;

			public bool IsBreakpoint;

			/// <summary>
			/// Action texts produced by ToString("s"), kept for printing.
			/// </summary>
			public string ActionPrepare;

			public string ActionExecute;

			public string ActionPost;
		}
	}
}
