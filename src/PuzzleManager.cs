using ColorMatch.Util;
using Godot;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch
{
    public class PuzzleManager
    {
        protected const string PuzzleManifestFilePath = "res://Puzzles.json";

        /// <summary>
        /// Filled by LoadPuzzles. ToDictionary throws on a repeated key, so puzzle Ids must be
        /// unique across all chapters, not just within one.
        /// </summary>
        protected Dictionary<int, PuzzleDefinition> puzzlesByIdMap;
        /// <summary>
        /// Maps each puzzle Id to the chapter that contains it, under the same uniqueness rule as
        /// puzzlesByIdMap.
        /// </summary>
        protected Dictionary<int, ChapterDefinition> chapterByPuzzleIdMap;


        public IList<ChapterDefinition> Chapters { get; protected set; }


        public PuzzleManager()
        {
            // A virtual call from the constructor, so an override runs before any derived
            // constructor body has executed.
            LoadPuzzles();
        }


        protected virtual void LoadPuzzles()
        {
            // Load and parse json manifest
            var manifestFile = new File();
            var openResult = manifestFile.Open(PuzzleManifestFilePath, Godot.File.ModeFlags.Read);
            if (openResult != Error.Ok)
                throw new ApplicationException(string.Format("Unable to open puzzle manifest at '{0}'. Got error {1}", PuzzleManifestFilePath, openResult));

            var jsonText = manifestFile.GetAsText();

            manifestFile.Close();

            var jsonSettings = GetCustomSerializerSettings();
            // Because the handler marks each error handled, Json.NET skips the failing member and
            // keeps parsing instead of throwing.
            jsonSettings.Error = OnManifestDeserializationError;

            // Load chapter and puzzle definitions from json
            IEnumerable<object> rootObj = (IEnumerable<object>)JsonConvert.DeserializeObject(jsonText, GetDeserializeType(), jsonSettings);
            // A null root, such as a manifest that is just "null", leaves Chapters null and is
            // caught below. Elements that are not ChapterDefinition make Cast throw.
            this.Chapters = rootObj?.Cast<ChapterDefinition>().ToList();

            if (this.Chapters == null)
                throw new ApplicationException("PuzzleManager got 0 Chapters after parsing. Did DeserializeObject(...) fail?");


            // Build look up dictionaries
            this.puzzlesByIdMap = this.Chapters.SelectMany(c => c.Puzzles)
                .ToDictionary(p => p.Id, p => p);

            // The indexed SelectMany overload carries each chapter's position, so every puzzle can
            // be mapped back to Chapters[idx].
            this.chapterByPuzzleIdMap = this.Chapters.SelectMany((c, idx) => c.Puzzles.Select(p => new { p, idx }))
                .ToDictionary(o => o.p.Id, o => this.Chapters[o.idx]);


            // Assign sequence ordinals (starting at 1) weighted by chapter order and puzzle order
            int sequenceIdx = 1;
            // Numbering continues across chapters: chapters holding 3 and 2 puzzles give ordinals
            // 1, 2, 3 and then 4, 5.
            foreach (var chapter in this.Chapters)
            {
                foreach (var puzzle in chapter.Puzzles)
                {
                    puzzle.Ordinal = sequenceIdx++;
                }
            }
        }


        /// <summary>
        /// Whatever type is returned must deserialize to something castable to
        /// IEnumerable&lt;object&gt; whose elements are ChapterDefinition.
        /// </summary>
        protected virtual Type GetDeserializeType()
        {
            return typeof(IList<ChapterDefinition>);
        }


        /// <summary>
        /// The camel-case resolver maps lower-camel JSON keys onto the Pascal-case properties.
        /// ColorJsonConverter is added as the only custom converter.
        /// </summary>
        protected virtual JsonSerializerSettings GetCustomSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = new[] { new ColorJsonConverter() }
            };
        }


        public void OnManifestDeserializationError(object sender, ErrorEventArgs errorArgs)
        {
            errorArgs.ErrorContext.Handled = true;

            GD.PushError(string.Format("Error loading manifest at {0} ({1})", errorArgs.ErrorContext.Path, errorArgs.ErrorContext.Error.Message));
        }


        #region Public interface

        /// <summary>
        /// Retrieve a puzzle definition by its ID.
        /// Returns null when no puzzle in the manifest has that ID
        /// </summary>
        public PuzzleDefinition GetPuzzleDefinitionByPuzzleId(int puzzleId)
        {
            return puzzlesByIdMap.TryGetValue(puzzleId, out var def) ? def : null;
        }


        /// <summary>
        /// Unlike the Id lookup above, an unknown Id throws ArgumentOutOfRangeException here
        /// instead of returning null.
        /// </summary>
        public ChapterDefinition GetChapterByPuzzle(PuzzleDefinition def)
        {
            if (!chapterByPuzzleIdMap.TryGetValue(def.Id, out var chapter))
                throw new ArgumentOutOfRangeException(string.Format("No chapter was found for puzzle Id {0}", def.Id));

            return chapter;
        }


        /// <summary>
        /// Builds a new definition on every call, and that definition is not placed in the lookup
        /// maps. GetChapterByPuzzle therefore throws for it unless a manifest puzzle also uses Id
        /// 0.
        /// </summary>
        public PuzzleDefinition GetSpecialChromaLogoDefinition()
        {
            return new PuzzleDefinition(
                id: 0,
                layout: PuzzleDefinition.LayoutAlgorithm.Hex,
                width: 9,
                height: 17,
                colorPoints: new List<Color>
                {
                    new Color("62a9d1"),
                    new Color("6d4bc0"),
                    new Color("f26d94"),
                    new Color("f2e481")
                },
                pinnedIndexes: Enumerable.Empty<Point>()
            );
        }

        #endregion
    }
}
