using System;
using System.Collections.Generic;
using PrinterAutoInstaller.Models;

namespace PrinterAutoInstaller.Utils
{
    public static class ModelMatcher
    {
        /// <summary>
        /// 모델명에서 영문+숫자 조합의 모델 번호만 추출
        /// 예: "Canon imageRUNNER ADVC3520" → "C3520"
        ///     "Canon LBP6030" → "6030"
        ///     "Ricoh PCL6 Driver for Universal Print" → null
        ///     "HP LaserJet Pro M404dn" → "M404DN"
        /// </summary>
        public static string ExtractModelNumber(string modelStr)
        {
            if (string.IsNullOrEmpty(modelStr)) return null;

            // 공백/하이픈/언더스코어로 분리
            string[] tokens = modelStr.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            
            // 영문+숫자 조합 또는 숫자만으로 구성된 토큰 찾기 (가장 긴 것)
            // 일반적으로 모델 번호는 영문자 1~2개 + 숫자 또는 순수 숫자
            // 예: M404DN, ADVC3520, LBP6030, C3520i, 6030
            string bestToken = null;
            int bestScore = 0;

            foreach (string token in tokens)
            {
                string upper = token.ToUpperInvariant();

                // 제조사명이나 일반 단어 제외
                if (upper == "SERIES" || upper == "PRINTER" || upper == "ECOTANK" || upper == "OFFICEJET" ||
                    upper == "PAGEWIDE" || upper == "PRO" || upper == "EPSON" || upper == "HP" ||
                    upper == "CANON" || upper == "RICOH" || upper == "KONICA" || upper == "MINOLTA" ||
                    upper == "SAMSUNG" || upper == "BROTHER" || upper == "KYOCERA" || upper == "XEROX" ||
                    upper == "BIZHUB" || upper == "ECOSYS" || upper == "TASKALFA" || upper == "MFP" ||
                    upper == "PCL" || upper == "FAX" || IsVersionNumber(token))
                    continue;

                // 숫자가 하나라도 포함된 토큰 (순수하게 영문만 있는 건 제외)
                bool hasDigit = false;
                foreach (char c in token)
                    if (char.IsDigit(c)) { hasDigit = true; break; }

                if (!hasDigit) continue;

                // 길이가 길수록 (= 더 구체적인 모델 번호) 우선
                if (token.Length > bestScore)
                {
                    bestScore = token.Length;
                    // The uppercased token is stored, so every result is upper case, for example
                    // "m404dn" becomes "M404DN".
                    bestToken = upper;
                }
            }

            return StripCanonAdvPrefix(bestToken);
        }

        /// <summary>
        /// 버전 번호 판별 (1.1.1, 3.02.01, 2.46 등 도트 숫자는 모델명이 아님)
        /// </summary>
        private static bool IsVersionNumber(string token)
        {
            if (string.IsNullOrEmpty(token) || token.IndexOf('.') < 0) return false;
            foreach (char c in token)
                if (!char.IsDigit(c) && c != '.') return false;
            return true;
        }

        /// <summary>
        /// Canon imageRUNNER 신형(iR-ADV) 접두사 제거
        /// 예: ADVC7565i → C7565i, ADVDXC3825 → C3825
        /// </summary>
        private static string StripCanonAdvPrefix(string token)
        {
            // Returns null for null, so ExtractModelNumber gives null when no token contains a
            // digit.
            if (string.IsNullOrEmpty(token)) return token;

            string rest = null;
            // ADVDX is tested before ADV; checked the other way round, "ADVDXC3825" would become
            // "DXC3825".
            if (token.StartsWith("ADVDX") && token.Length > 5)
            {
                rest = token.Substring(5);
            }
            else if (token.StartsWith("ADV") && token.Length > 3)
            {
                rest = token.Substring(3);
            }

            if (rest == null || rest.Length == 0) return token;

            char first = rest[0];
            // Strips only when what follows is C or a digit, so a token like "ADVANCE2" is
            // returned unchanged.
            if (first != 'C' && !char.IsDigit(first)) return token;

            // 나머지에 숫자가 포함되어 있어야 실제 모델 번호
            foreach (char c in rest)
                if (char.IsDigit(c)) return rest;

            return token;
        }

        /// <summary>
        /// 모델 번호 뒤에 붙는 알파벳 접미사 제거 (3913B → 3913, 3913T → 3913)
        /// </summary>
        public static string TrimTrailingLetters(string core)
        {
            if (string.IsNullOrEmpty(core)) return core;
            int end = core.Length;
            while (end > 0 && char.IsLetter(core[end - 1])) end--;
            // All letters, for example "ABC": returned as is.
            if (end == 0) return core;

            // 숫자가 포함된 경우에만 트리밍 (숫자 없는 순수 알파벳은 유지)
            string trimmed = core.Substring(0, end);
            // "B3" trims to "B3" (nothing is stripped); "3913B" becomes "3913", but a trimmed part
            // with no digit keeps the original string.
            foreach (char c in trimmed)
                if (char.IsDigit(c)) return trimmed;

            return core;
        }

        /// <summary>
        /// 모델 목록에서 검색어로 필터 (모델명 + 키워드 부분 일치, 대소문자 무시).
        /// </summary>
        public static List<ModelInfo> FilterModels(IList<ModelInfo> all, string query)
        {
            var result = new List<ModelInfo>();
            if (all == null) return result;

            string q = (query ?? "").Trim();
            foreach (var m in all)
            {
                if (m == null || string.IsNullOrEmpty(m.Name)) continue;
                // An empty or whitespace-only query matches every entry that has a name; entries
                // that are null or have no name are always left out.
                if (q.Length == 0
                    || m.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (!string.IsNullOrEmpty(m.Keywords) && m.Keywords.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    result.Add(m);
                }
            }
            return result;
        }

        /// <summary>
        /// 모델 목록에서 matchModel과 가장 유사한 항목 인덱스 반환
        /// </summary>
        public static int FindBestIndex(IList<ModelInfo> models, string matchModel)
        {
            if (models == null || models.Count == 0 || string.IsNullOrEmpty(matchModel))
                return -1;

            int bestIdx = -1;
            int bestMatchScore = 0;  // 매칭 길이 기반 점수 (길수록 좋음)
            string upperMatch = matchModel.ToUpperInvariant();
            string matchNumber = ExtractModelNumber(upperMatch);

            for (int i = 0; i < models.Count; i++)
            {
                var m = models[i];
                if (m == null || string.IsNullOrEmpty(m.Name)) continue;

                string dbModel = m.Name.ToUpperInvariant();

                // ★ 정확히 일치하면 즉시 반환
                if (m.Name == matchModel)
                    return i;

                // 유니버셜/범용 드라이버는 제외
                if (dbModel.Contains("유니버셜") || dbModel.Contains("UNIVERSAL"))
                    continue;

                // ★ 모델 번호 기반 비교 (가장 정확한 방식)
                string dbNumber = ExtractModelNumber(dbModel);

                if (!string.IsNullOrEmpty(matchNumber) && !string.IsNullOrEmpty(dbNumber))
                {
                    if (matchNumber == dbNumber)
                    {
                        // 모델 번호가 정확히 일치 (예: C3520 == C3520)
                        int score = matchNumber.Length * 100;
                        if (score > bestMatchScore)
                        {
                            bestMatchScore = score;
                            bestIdx = i;
                        }
                        continue;
                    }

                    // 알파벳 접미사 무시 비교: 3913B vs 3913
                    string matchTrim = TrimTrailingLetters(matchNumber);
                    string dbTrim = TrimTrailingLetters(dbNumber);
                    if (matchTrim == dbTrim)
                    {
                        int score = matchTrim.Length * 90; // 정확 일치보다 약간 낮은 점수
                        if (score > bestMatchScore)
                        {
                            bestMatchScore = score;
                            bestIdx = i;
                        }
                        continue;
                    }
                }

                // ★ 양쪽 모두 모델번호가 있으나 서로 다른 모델 → 매칭 스킵
                if (!string.IsNullOrEmpty(matchNumber) && !string.IsNullOrEmpty(dbNumber))
                    continue;

                // 한쪽에 모델번호가 없으면 → 문자열 포함 비교 fallback
                if (upperMatch.Contains(dbModel) || dbModel.Contains(upperMatch))
                {
                    int minLen = Math.Min(upperMatch.Length, dbModel.Length);
                    if (minLen > bestMatchScore)
                    {
                        bestMatchScore = minLen;
                        bestIdx = i;
                    }
                }
            }

            // -1 when nothing scores above 0, including when every candidate is a universal
            // driver.
            return bestIdx;
        }
    }
}
