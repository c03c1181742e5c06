/*
 * Merges DualEM sensor sentences that arrive in several pieces into single PdlmReading objects,
 * and passes every other message through in arrival order. For 1HS mode, aggregateMessages holds
 * the index 3 and index 1 sentences and the latest B sentence until an A sentence arrives. For the
 * other modes it builds a reading from indexed sentences with matching MessageTime and may
 * complete it with A or B sentences. All partial sentences and readings live in instance fields,
 * so pieces split across two batches still join when the same instance sees both batches in order.
 * Every output goes through collectAggregate.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;


namespace CommonLib.Comms.GPSModels
{
    

    /// <summary>
    /// Keep one instance per sensor stream: a new instance forgets half-built readings and whether
    /// A or B sentences were ever seen.
    /// </summary>
    class aggregateMessage //this class aggregates certain messages, so that downstream consumers don't have to be concerned with receiving multiple messages which need to be aggregated
    {
        /// <summary>
        /// Returns a new list on each call; empty input gives an empty list and leaves the held
        /// state untouched. Modes other than 1S, 1HS, 21S and 421S still take the general path,
        /// where PDLM sentences pair as in 21S except that index 3 is not kept.
        /// </summary>
        public List<ISerialMessage> aggregateMessages( SensorLoggingMode dualEmType, IList<ISerialMessage> messages)
        {
            var outputSensorReadings = new List<ISerialMessage>();

            // Runs on each A sentence in 1HS mode. A reading goes out only when both an index 3
            // and an index 1 sentence are held with equal MessageTime: 3@T, 1@T, B, A gives one
            // reading, while 3@T, 1@T+1, A gives none and both stay held until replaced.
            void tryCombine1hsMessages(NmeaDualEmPdlmA auxiliaryData)
            {
                
                
                if (_1hsPDLMH!=null && _1hsPDLM1!=null && _1hsPDLM1.MessageTime == _1hsPDLMH.MessageTime) 
                {
                    // The index 3 sentence goes through CopyTo12 and the index 1 sentence through
                    // CopyTo34, then A and the held B add their parts; B is null if none has
                    // arrived since the last reading.
                    PdlmReading newReading = new PdlmReading(dualEmType).CopyTo12(this._1hsPDLMH).CopyTo34(this._1hsPDLM1).CopyInPart(auxiliaryData).CopyInPart(_1hsPDLMB);
                    // Clearing the held pieces makes the next reading wait for fresh ones, so a
                    // second A with the same time emits nothing.
                    _1hsPDLM1 = null;
                    _1hsPDLMH = null;
                    _1hsPDLMB = null;
                    outputSensorReadings.Add(newReading);
                }
            }

            // The only way into outputSensorReadings. A PdlmReading is skipped when it is == to
            // the last one collected, and only that one reading is compared; messages of other
            // types always pass.
            void collectAggregate(ISerialMessage sensorReading)
            {
                // each auxiliary sentence copies its part into the reading, which goes out once
                if (sensorReading is PdlmReading reading)
                {
                    if (reading == _lastCollectedReading)
                        return;
                    _lastCollectedReading = reading;
                }
                    outputSensorReadings.Add(sensorReading);
            }


            foreach (ISerialMessage message in messages)
            {
                if (dualEmType == SensorLoggingMode.DualEm1HS)
                {
                    switch (message)
                    {
                        // Only indexes 3 and 1 are kept, each newer sentence replacing the held
                        // one of its index; other indexes are dropped.
                        case NmeaDualEmPdlm dualEmPDLMSentence:
                            switch (dualEmPDLMSentence.StringIndex)
                            {
                                case 3:
                                    _1hsPDLMH = dualEmPDLMSentence;
                                    break;
                                case 1:
                                    _1hsPDLM1 = dualEmPDLMSentence;
                                    break;
                            }break;
                        case NmeaDualEmPdlmA NmeaDualEmPdlmASentence:
                            tryCombine1hsMessages(NmeaDualEmPdlmASentence);break;
                        // B is only held here; it is merged when the next A completes a matching
                        // pair.
                        case NmeaDualEmPdlmB NmeaDualEmPdlmBSentence:_1hsPDLMB = NmeaDualEmPdlmBSentence;break;
                        // Anything that is not a PDLM, A or B sentence passes straight through.
                        default:
                            collectAggregate(message);
                            break;
                    }
                    // 1HS messages skip the general switch below.
                    continue;
                }
                switch (message)
                {
                    case NmeaDualEmPdlm dualEmPDLMSentence:
                        // A 421S reading persists across calls: index 1 starts it, indexes 2 and 4
                        // extend it only when their MessageTime matches, and index 3 is ignored.
                        if (dualEmType == SensorLoggingMode.DualEm421S)
                        {
                            switch (dualEmPDLMSentence.StringIndex)
                            {
                                case 1:
                                    // A repeated index 1 with the same time keeps the reading
                                    // already being built instead of restarting it.
                                    if (currentDualEm421SReading.MessageTime != dualEmPDLMSentence.MessageTime)
                                    {
                                        currentDualEm421SReading = new PdlmReading(dualEmType).CopyTo12(dualEmPDLMSentence);
                                    }
                                    break;
                                case 2:
                                    if (currentDualEm421SReading.MessageTime == dualEmPDLMSentence.MessageTime)
                                    {
                                        currentDualEm421SReading.CopyTo34(dualEmPDLMSentence);
                                    }
                                    break;
                                case 4:
                                    if (currentDualEm421SReading.MessageTime == dualEmPDLMSentence.MessageTime)
                                    {
                                        currentDualEm421SReading.CopyTo56(dualEmPDLMSentence);
                                        // Once any A or B sentence has been seen, the reading
                                        // waits for one: 1@T, 2@T, 4@T then A emits one reading
                                        // filled from all four.
                                        if (this._auxiliaryStringIsPresent)
                                        {
                                            break;
                                        }
                                        collectAggregate(currentDualEm421SReading);
                                    }
                                    break;
                            }
                            break;
                        }
                        // Rules for 1S, 21S and every other mode that is not 421S.
                        switch (dualEmPDLMSentence.StringIndex)
                        {
                            case 1:
                                // 1S needs only one sentence: each index 1 becomes a complete
                                // reading.
                                if (dualEmType == SensorLoggingMode.DualEm1S)
                                {
                                    PdlmReading pdlmReading= new PdlmReading(dualEmType).CopyTo12(dualEmPDLMSentence);
                                    currentDualEm21Reading = pdlmReading;
                                    if (!this._auxiliaryStringIsPresent)
                                    {
                                        collectAggregate(pdlmReading);
                                    }
                                }
                                else if (currentDualEmPdlmString != null && currentDualEmPdlmString.MessageTime == dualEmPDLMSentence.MessageTime)
                                {
                                    // The stored sentence of the same time goes through CopyTo12
                                    // and this one through CopyTo34; 3@T then 1@T in 21S gives one
                                    // reading.
                                    PdlmReading pdlmReading = new PdlmReading(dualEmType).CopyTo12(currentDualEmPdlmString).CopyTo34(dualEmPDLMSentence);
                                    
                                    
                                    if (!this._auxiliaryStringIsPresent)
                                    {
                                        collectAggregate(pdlmReading);
                                    }
                                    else
                                    {
                                        // Held until an A or B sentence completes it.
                                        currentDualEm21Reading = pdlmReading;
                                    }
                                    
                                }
                                // Stored even after pairing, so a later index 2 with the same time
                                // pairs with this index 1 sentence.
                                currentDualEmPdlmString = dualEmPDLMSentence;
                                break;
                            case 2:
                                // Index 2 is never stored; with no stored sentence of the same
                                // time it is dropped.
                                if (currentDualEmPdlmString != null && currentDualEmPdlmString.MessageTime == dualEmPDLMSentence.MessageTime)
                                {
                                    PdlmReading pdlmReading = new PdlmReading(dualEmType).CopyTo12(currentDualEmPdlmString).CopyTo34(dualEmPDLMSentence);
                                    if (!this._auxiliaryStringIsPresent)
                                    {
                                        collectAggregate(pdlmReading);
                                    }
                                    else
                                    {
                                        currentDualEm21Reading = pdlmReading;
                                    }
                                }
                                break;
                            case 3:
                                if (dualEmType == SensorLoggingMode.DualEm1HS || dualEmType == SensorLoggingMode.DualEm21S)
                                {
                                    currentDualEmPdlmString = dualEmPDLMSentence;
                                }
                                break;
                        }
                        break;
                    case NmeaDualEmPdlmA nmeaDualEmPdlmASentence:
                        // The flag is never cleared in this class, so from the first A or B on,
                        // general-path readings wait for one instead of going out at once.
                        this._auxiliaryStringIsPresent = true;
                        if (dualEmType == SensorLoggingMode.DualEm421S)
                        {
                            // HasValues keeps the empty reading the field starts with from being
                            // completed and emitted.
                            if (this.currentDualEm421SReading.HasValues)
                            {
                                collectAggregate(this.currentDualEm421SReading.CopyInPart(nmeaDualEmPdlmASentence));
                            }
                        }
                        else if (this.currentDualEm21Reading != null)
                        {
                            // currentDualEm21Reading is not cleared after use, so a later A with
                            // no new reading copies into the same reading again, and
                            // collectAggregate drops it only if it was the last one collected.
                            collectAggregate(this.currentDualEm21Reading.CopyInPart(nmeaDualEmPdlmASentence));
                        }
                        break;
                    case NmeaDualEmPdlmB nmeaDualEmPdlmBSentence:
                        this._auxiliaryStringIsPresent = true;
                        if (dualEmType == SensorLoggingMode.DualEm421S)
                        {
                            if (this.currentDualEm421SReading.HasValues)
                            {
                                collectAggregate(this.currentDualEm421SReading.CopyInPart(nmeaDualEmPdlmBSentence));
                            }
                        }
                        else if (this.currentDualEm21Reading != null)
                        {
                            collectAggregate(this.currentDualEm21Reading.CopyInPart(nmeaDualEmPdlmBSentence));
                        }
                        break;
                    default:
                        collectAggregate(message);
                        break;
                }
            }

            return outputSensorReadings;
        }

        

        /// <summary>
        /// Last PDLM sentence kept for pairing by MessageTime in the general path: index 1, or
        /// index 3 in 21S.
        /// </summary>
        public NmeaDualEmPdlm currentDualEmPdlmString;
        /// <summary>
        /// Latest 1S or 21S reading, kept for A and B sentences to complete.
        /// </summary>
        public PdlmReading currentDualEm21Reading;
        /// <summary>
        /// Starts as an empty 421S reading, so the 421S code can read its MessageTime without a
        /// null check.
        /// </summary>
        public PdlmReading currentDualEm421SReading= new PdlmReading(SensorLoggingMode.DualEm421S);



        

        /// <summary>
        /// 1HS pieces held until an A sentence joins them; all three are cleared together after
        /// each emitted reading.
        /// </summary>
        private NmeaDualEmPdlm _1hsPDLMH;
        private NmeaDualEmPdlm _1hsPDLM1;
        private NmeaDualEmPdlmB _1hsPDLMB;

        

        /// <summary>
        /// Set by the first A or B sentence in the general path; the 1HS branch never sets it.
        /// </summary>
        private bool _auxiliaryStringIsPresent;
        /// <summary>
        /// Reference for collectAggregate's duplicate check, kept across calls.
        /// </summary>
        private PdlmReading _lastCollectedReading;
    }





}
