/*
 * Declares reading a Battle.net agent log file at a path into BattleNetGameDataV2 records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IBattleNetAgentLogParser
    {
        List<BattleNetGameDataV2> ParseLog(string filePath, ConcurrentDictionary<string, DateTime> concurrentHashtable);
    }
}
