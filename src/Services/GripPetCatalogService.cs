/*
 * Maintains the catalog of grip pets: a fixed set of built-in definitions plus custom pets loaded
 * from .502pet JSON files in one directory, with both lists guarded by a single lock. On
 * construction it writes reference copies of the built-in pets and a README into that directory,
 * then scans it. On success, import, per-state image binding and deletion each change a file on
 * disk and then call ReloadCustomPets, which rebuilds the custom list from the directory and
 * raises CatalogChanged, so the directory is what the catalog reflects. Parsing goes through
 * TryParsePetJson, which tries a typed deserialize, falls back to a tolerant walk of the JSON for
 * pixel pets, and then normalizes and validates the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using CynoTra.Models;

namespace CynoTra.Services
{
    /// <summary>
    /// 吸附桌宠目录：内置桌宠，以及用户目录下的 .502pet v2。
    /// </summary>
    public sealed class GripPetCatalogService : IGripPetCatalogService
    {
        /// <summary>
        /// Used both as the file extension matched when scanning the directory and as the suffix
        /// appended to an id to build a pet's file name, so a pet with id "cat" lives in
        /// "cat.502pet".
        /// </summary>
        public const string FileExtension = ".502pet";
        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes; ReadImageData accepts a file of exactly this size and
        /// rejects anything one byte larger.
        /// </summary>
        private const long MaxImportImageBytes = 4L * 1024 * 1024;

        /// <summary>
        /// Shared by SerializePet and the typed parse in TryParsePetJson: writing produces indented
        /// JSON, while reading tolerates any key casing, // comments and trailing commas, which
        /// hand-written files often contain.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Gives the tolerant JsonDocument fallback the same tolerance for comments and trailing
        /// commas that JsonOpts gives the typed parse, so a file is not rejected by one path for
        /// syntax the other accepts.
        /// </summary>
        private static readonly JsonDocumentOptions DocOpts = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Guards both _builtInPets and _customPets; every public read or write of the lists takes
        /// this lock, while file reads for imports and the CatalogChanged event happen outside it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Filled once in the constructor and never modified afterwards; built-in ids take
        /// precedence over any custom pet with the same id.
        /// </summary>
        private readonly List<GripPetDefinition> _builtInPets;
        /// <summary>
        /// Rebuilt from scratch by ReloadCustomPets; it holds at most one pet per case-insensitive
        /// id, and no id that matches a built-in pet.
        /// </summary>
        private readonly List<GripPetDefinition> _customPets = new List<GripPetDefinition>();

        /// <summary>
        /// The order matters: the built-in list must exist before EnsureReferenceAssetsExported can
        /// write it out, and the export runs before ReloadCustomPets so the first scan already sees
        /// the reference files. The CatalogChanged raised by that first reload has no handlers yet.
        /// </summary>
        public GripPetCatalogService(string petsDirectory)
        {
            // Stored as a full path so later Path.Combine results and SourceFilePath values do not
            // depend on the current working directory.
            PetsDirectory = Path.GetFullPath(petsDirectory);
            _builtInPets = BuiltInGripPetFactory.BuildBuiltInPets();
            EnsureReferenceAssetsExported();
            ReloadCustomPets();
        }

        public string PetsDirectory { get; }

        public event EventHandler CatalogChanged;

        /// <summary>
        /// Writes each built-in pet except "dots" as a reference .502pet file, keeping an existing
        /// file unless it looks outdated, and then overwrites the README on every call. Any
        /// exception, such as a read-only directory, is swallowed so the constructor never fails
        /// here.
        /// </summary>
        public void EnsureReferenceAssetsExported()
        {
            try
            {
                Directory.CreateDirectory(PetsDirectory);
                foreach (var pet in _builtInPets)
                {
                    // The "dots" pet is not exported; it is presumably the mode that
                    // TryParsePetJson also uses as its default, with nothing to draw from a file.
                    if (string.Equals(pet.Id, "dots", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var path = Path.Combine(PetsDirectory, pet.Id + FileExtension);
                    // A missing file is always written; an existing one is read and kept only if
                    // it passes the textual check below.
                    bool rewrite = !File.Exists(path);
                    if (!rewrite)
                    {
                        // Rewrite reference pets if the file on disk ships an outdated/legacy format.
                        try
                        {
                            var current = File.ReadAllText(path, Encoding.UTF8);
                            // The test is a plain substring match, so it depends on exact spacing
                            // and key spelling: a file that is valid JSON but formatted as
                            // "schemaVersion":2 without the space, or that lacks any of the
                            // hungry, full or satisfied state keys, is replaced by the serialized
                            // built-in pet.
                            if (!current.Contains("\"schemaVersion\": 2", StringComparison.Ordinal)
                                || !current.Contains("\"hungry\"", StringComparison.Ordinal)
                                || !current.Contains("\"full\"", StringComparison.Ordinal)
                                || !current.Contains("\"satisfied\"", StringComparison.Ordinal))
                            {
                                rewrite = true;
                            }
                        }
                        catch
                        {
                            // An unreadable file, for example one locked by another process, is
                            // treated as outdated and rewritten; if that write fails too, the
                            // outer catch ends the whole export.
                            rewrite = true;
                        }
                    }

                    // Writes the freshly serialized built-in definition, so any hand edits to a
                    // reference file that fails the check are lost.
                    if (rewrite)
                        File.WriteAllText(path, SerializePet(pet), Encoding.UTF8);
                }

                // Write the pets README guide
                File.WriteAllText(
                    Path.Combine(PetsDirectory, "README-制作指南.txt"),
                    BuildPetsReadmeText(),
                    Encoding.UTF8);
            }
            catch
            {
                // fail-open: never block app startup for catalog export
            }
        }

        /// <summary>Generates a standard, perfect AI creation prompt template for the "Copy AI Prompt" button.</summary>
        public static string BuildAiPromptTemplate()
        {
            // Returns a fixed prompt text for the "Copy AI Prompt" button, asking for a 9-state
            // pixel pet and including a 16×16 single-frame skeleton of every state. The final
            // Replace calls normalize line endings to "\n", so the result does not depend on how
            // the source file stores newlines, and swap the two-dot token in the palette rule for
            // a single dot so the text names the "." transparency marker.
            return
@"请帮我为 502Clip 创作一个高清 9 状态像素动画桌宠，直接输出单个纯 JSON（保存为 .502pet 文件），不要输出多余解释或注释。

【必须严格遵守的 4 条格式红线】
1. 支持 32×32（强烈推荐，细节清晰饱满）或 16×16，width 与 height 必须一致。每帧是字符串数组，每行字符数必须严格等于 width；""."" 表示透明，严禁把 "".."" 写入 palette。
2. 使用 schemaVersion: 2，在 pixel.states 中提供完整 9 种独立状态（每个状态都是二维数组 string[][]，严禁重复同名键、严禁写成一维数组）：
   - ""idle""（待机，4~6 帧）：呼吸、眨眼、轻晃等自然动作（日常闲置 10 秒后以第 1 帧保持清醒静态图，0% CPU）
   - ""react""（交互欢呼，4~6 帧）：复制/粘贴/存入/截屏/收藏时跳跃、冒爱心/星星/闪电等欢呼动作
   - ""drag""（拖拽中，3~4 帧）：按住拖动窗口时悬空蹬腿、加速冲刺、晃动等动作
   - ""feed""（投喂，4~6 帧）：单击桌宠时吃美食、咀嚼、冒星光
   - ""full""（吃饱，4~6 帧）：累计投喂 30 次后触发的幸福吃饱动图（持续 1 分钟并缓慢消退，配合暖阳高速流光与星光彩粒）
   - ""pet""（抚摸，4~6 帧）：在桌宠上滚动滚轮时眯眼撒娇、冒粉色爱心
   - ""satisfied""（满足，4~6 帧）：累计抚摸 15 秒后触发的陶醉满足动图（离开鼠标仍保持 1 分钟并缓慢消退，配合星云高速流光与星光彩粒）
   - ""sleep""（休眠静置，1 帧）：闲置 10 分钟后静态显示闭眼趴卧/打盹 + zZ（0% CPU）
   - ""hungry""（饥饿不开心，1 帧）：30 分钟未互动后静态显示委屈流泪/空饭碗（投喂或抚摸即恢复）
3. 各状态的帧之间必须有明显可见的像素动作差异（严禁复制粘贴完全相同的帧）。
4. 输出前自检：纯合法 UTF-8 JSON、无 // 注释、无省略号、无重复键、每帧行数 == height、每行字符数 == width。

【严格按以下 JSON 结构输出（下方用 16×16 展示 9 状态单帧骨架，正式输出请按 32×32 与上方帧数要求补齐完整 9 状态）】
{
  ""schemaVersion"": 2,
  ""id"": ""my-pet-id"",
  ""name"": ""中文名称"",
  ""nameEn"": ""English Name"",
  ""author"": ""AI"",
  ""description"": ""一句话介绍角色与 9 种状态动画"",
  ""mode"": ""pixel"",
  ""fps"": 8.0,
  ""bouncePx"": 1.2,
  ""pixel"": {
    ""width"": 16,
    ""height"": 16,
    ""palette"": {
      ""O"": ""#232326"",
      ""Y"": ""#FFD426"",
      ""W"": ""#FFFFFF"",
      ""R"": ""#FF4D4F"",
      ""P"": ""#FF7EB6"",
      ""B"": ""#38BDF8"",
      ""F"": ""#FB923C""
    },
    ""stateFps"": {
      ""idle"": 7.0,
      ""react"": 10.0,
      ""drag"": 10.0,
      ""feed"": 9.0,
      ""full"": 7.5,
      ""pet"": 8.0,
      ""satisfied"": 6.5,
      ""sleep"": 1.0,
      ""hungry"": 1.0
    },
    ""states"": {
      ""idle"": [
        [
          ""................"",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOWYYOWYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYRYYYYYYRYO.."",
          ""..OYYYYOOYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OYYYYYYO...."",
          "".....OYYYYO....."",
          "".....OO..OO....."",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""react"": [
        [
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOYYYYOYYO.."",
          ""..OYO.OYYO.OYO.."",
          ""..OYRYYYYYYRYO.."",
          ""..OYYYYRRYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OYYYYYYO...."",
          "".....OO..OO....."",
          ""................"",
          ""................"",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""drag"": [
        [
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOWYYOWYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYRYYYYYYRYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""...OO.YYYY.OO..."",
          "".....OYYYYO....."",
          ""....OO....OO...."",
          ""................"",
          ""................"",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""feed"": [
        [
          ""................"",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOWYYOWYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYRYYRRYYRYO.."",
          ""..OYYYYRRYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO.FF."",
          ""....OYYYYYYOFFF."",
          "".....OYYYYO..FF."",
          "".....OO..OO....."",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""full"": [
        [
          ""..W..........W.."",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYRYYYYYYRYO.."",
          ""..OYYYYRRYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""...OYYYYYYYYO..."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OO....OO...."",
          ""................"",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""pet"": [
        [
          ""......PP.PP....."",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOYYYYOYYO.."",
          ""..OYO.OYYO.OYO.."",
          ""..OYPYYYYYYPYO.."",
          ""..OYYYYOOYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OYYYYYYO...."",
          "".....OYYYYO....."",
          "".....OO..OO....."",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""satisfied"": [
        [
          "".PP....WW....PP."",
          ""..P.OOOOOOOO.P.."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYPYYYYYYPYO.."",
          ""..OYYYYPPYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OYYYYYYO...."",
          "".....OYYYYO....."",
          "".....OO..OO....."",
          ""................"",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""sleep"": [
        [
          ""...........BB..."",
          ""............B..."",
          ""...........BB..."",
          ""................"",
          ""................"",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYRYYYYYYRYO.."",
          ""...OYYYYYYYYO..."",
          ""....OOOOOOOO...."",
          ""................"",
          ""................"",
          ""................"",
          ""................""
        ]
      ],
      ""hungry"": [
        [
          ""................"",
          ""....OOOOOOOO...."",
          ""...OYYYYYYYYO..."",
          ""..OYYYYYYYYYYO.."",
          ""..OYYOOYYOOYYO.."",
          ""..OYYBYYYYBYYO.."",
          ""..OYYYYOOYYYYO.."",
          ""...OYYYYYYYYO..."",
          ""....OYYYYYYO...."",
          ""....OYYYYYYO...."",
          "".....OO..OO....."",
          ""................"",
          ""....BBBBBBBB...."",
          "".....BBBBBB....."",
          ""................"",
          ""................""
        ]
      ]
    }
  }
}

【请为我创作的桌宠角色】：在这里替换为你想要的卡通形象（例如：马里奥路易吉 / 柴犬 / 柯基 / 宇航员 / 皮卡丘）".Replace("\r\n", "\n").Replace(@"把 "".."" 写入", @"把 ""."" 写入");
        }

        /// <summary>
        /// Builds the README text that EnsureReferenceAssetsExported writes unconditionally on
        /// every run, so edits to that file do not survive a restart. Line endings are normalized
        /// to "\n" for the same reason as in the prompt template.
        /// </summary>
        private static string BuildPetsReadmeText()
        {
            return
@"502Clip 桌宠素材目录（.502pet v2 · 32×32 · 9 状态）
==================================================

本目录已内置 11 套官方 32×32 多状态动画桌宠（elec-mouse、chomp-ball、pixel-cat、arcade-ghost、cyber-bot、happy-slime、pixel-mario、pixel-luigi、iron-hero、princess-zelda、wooden-fish）供参考学习。
每套桌宠包含 9 种独立状态动画：
- idle      ：待机活跃（操作或移入后短时活跃，随后保持清醒静态图，0% CPU）
- react     ：交互欢呼（复制、粘贴、存入、截屏、收藏时触发）
- drag      ：拖拽中（按住拖动悬浮条时触发）
- feed      ：投喂美食（单击桌宠时触发）
- full      ：幸福吃饱（累计投喂 30 次后触发，保持 1 分钟并缓慢消退，配合暖阳高速流光与星光彩粒）
- pet       ：温柔抚摸（在桌宠上滚动鼠标滚轮时触发）
- satisfied ：陶醉满足（累计抚摸 15 秒后触发，鼠标离开仍保持 1 分钟并缓慢消退，配合星云高速流光与星光彩粒）
- sleep     ：静置休眠（10 分钟无操作后静态显示，0% CPU）
- hungry    ：饿了不开心（30 分钟无互动后静态显示，单击投喂或滚轮抚摸即可恢复）

如何添加自己的桌宠：
1. 导入 .502pet：在 502Clip 右键桌宠 ->「管理桌宠...」-> 点击「导入 .502pet」或直接将 .502pet 文件拖入窗口即可使用。
2. 修改参考素材：复制任意 .502pet 文件，修改文件名与 ""id"" 字段即可创建自己的角色。
3. AI 自动创作：在「桌宠管理」中点击「复制 AI 创作提示词」，发给任意 AI 即可直接生成完整 9 状态的标准 .502pet 文件。".Replace("\r\n", "\n");
        }

        /// <summary>
        /// Returns a new list rather than the internal ones, so callers can enumerate it after the
        /// lock is released while a reload replaces _customPets; built-in pets always come first,
        /// then custom pets in file-name order.
        /// </summary>
        public IReadOnlyList<GripPetDefinition> GetAllPets()
        {
            lock (_sync)
            {
                var list = new List<GripPetDefinition>(_builtInPets.Count + _customPets.Count);
                list.AddRange(_builtInPets);
                list.AddRange(_customPets);
                return list;
            }
        }

        /// <summary>
        /// Looks up a pet by id case-insensitively, preferring a built-in pet, then a custom one. A
        /// blank or unknown id falls back to the built-in "elec-mouse", or to the first built-in
        /// pet if that id is absent.
        /// </summary>
        public GripPetDefinition GetActivePet(string petId)
        {
            lock (_sync)
            {
                if (!string.IsNullOrWhiteSpace(petId))
                {
                    // Because ReloadCustomPets never admits a custom pet with a built-in id, at
                    // most one of the two searches can match.
                    var found = _builtInPets.FirstOrDefault(p => string.Equals(p.Id, petId, StringComparison.OrdinalIgnoreCase))
                                ?? _customPets.FirstOrDefault(p => string.Equals(p.Id, petId, StringComparison.OrdinalIgnoreCase));
                    if (found != null) return found;
                }
                return _builtInPets.FirstOrDefault(p => string.Equals(p.Id, "elec-mouse", StringComparison.OrdinalIgnoreCase))
                       ?? _builtInPets[0];
            }
        }

        /// <summary>
        /// Rebuilds the custom list from every .502pet file in the directory and then notifies
        /// listeners. Import, state-image binding and delete all end by calling it, so the list
        /// always mirrors what was written.
        /// </summary>
        public void ReloadCustomPets()
        {
            lock (_sync)
            {
                _customPets.Clear();
                // When the directory is missing the method returns here with the custom list
                // already cleared and without raising CatalogChanged.
                if (!Directory.Exists(PetsDirectory))
                    return;

                var files = Directory.GetFiles(PetsDirectory, "*" + FileExtension);
                // Sorting by file name makes duplicate resolution deterministic: when two files
                // declare the same id, the one whose name sorts first wins and the later one is
                // skipped.
                foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var raw = File.ReadAllText(file, Encoding.UTF8);
                        // A file that does not parse or fails validation yields null and is
                        // silently ignored.
                        var pet = TryParsePetJson(raw);
                        if (pet == null)
                            continue;
                        pet.IsBuiltIn = false;
                        pet.SourceFilePath = file;
                        // A file without an id takes one from its file name, so "My Cat.502pet"
                        // loads as "my-cat".
                        if (string.IsNullOrWhiteSpace(pet.Id))
                            pet.Id = SanitizeId(Path.GetFileNameWithoutExtension(file));
                        // Skips files whose id matches a built-in pet, including the reference
                        // copies written by EnsureReferenceAssetsExported, which would otherwise
                        // appear twice.
                        if (_builtInPets.Any(b => string.Equals(b.Id, pet.Id, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        if (_customPets.Any(c => string.Equals(c.Id, pet.Id, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        _customPets.Add(pet);
                    }
                    catch
                    {
                        // skip malformed pet files
                    }
                }
            }

            // Raised after the lock is released, so handlers run without holding _sync.
            CatalogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Accepts either a .502pet file, which is parsed and validated, or a supported image,
        /// which is wrapped into a new image-mode pet. In both cases the pet is saved under a
        /// unique id in the pets directory, the catalog is reloaded, and the instance loaded from
        /// disk is returned rather than the local object.
        /// </summary>
        public GripPetDefinition ImportFromFile(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                throw new FileNotFoundException("Selected file does not exist.", sourceFilePath);

            Directory.CreateDirectory(PetsDirectory);
            // The extension is lowercased so "CAT.PNG" and "cat.png" take the same branch.
            var ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();

            GripPetDefinition pet;
            if (ext == FileExtension)
            {
                var raw = File.ReadAllText(sourceFilePath, Encoding.UTF8);
                // Validation failures surface as InvalidDataException, unlike ReloadCustomPets,
                // which only skips bad files.
                pet = TryParsePetJson(raw) ?? throw new InvalidDataException("Invalid .502pet file format.");
                if (string.IsNullOrWhiteSpace(pet.Id))
                    pet.Id = SanitizeId(Path.GetFileNameWithoutExtension(sourceFilePath));
            }
            else if (IsSupportedImageExtension(ext))
            {
                var imageData = ReadImageData(sourceFilePath);
                var baseName = Path.GetFileNameWithoutExtension(sourceFilePath).Trim();
                // A name that is blank after trimming, for example " .png", falls back to
                // "custom-pet" so SanitizeId always gets some text.
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = "custom-pet";
                // The file name serves as both display names and, after sanitizing, as the id; for
                // "Happy Cat.gif" the id is "happy-cat" and the name "Happy Cat".
                pet = new GripPetDefinition
                {
                    SchemaVersion = 2,
                    Id = SanitizeId(baseName),
                    Name = baseName,
                    NameEn = baseName,
                    Author = "User",
                    Description = "Imported custom image pet",
                    Mode = "image",
                    Fps = 8.0,
                    BouncePx = ext == ".gif" ? 0.0 : 1.2,
                    Image = imageData
                };
            }
            else
            {
                throw new InvalidDataException("Unsupported file type: " + ext);
            }

            lock (_sync)
            {
                // The id is made unique under the lock so that a concurrent import or reload
                // cannot claim the same file name between the check and the write; an imported pet
                // whose id clashes with a built-in one is renamed with a "custom-" prefix.
                pet.Id = EnsureUniqueCustomId(pet.Id);
                var outPath = Path.Combine(PetsDirectory, pet.Id + FileExtension);
                // The copy is always written in the serialized form, so an imported .502pet is
                // stored after normalization and not byte for byte.
                File.WriteAllText(outPath, SerializePet(pet), Encoding.UTF8);
                pet.IsBuiltIn = false;
                pet.SourceFilePath = outPath;
            }

            ReloadCustomPets();
            // Looks the pet up again after the reload; if the written file somehow fails to load,
            // this returns the fallback built-in pet instead.
            return GetActivePet(pet.Id);
        }

        /// <summary>
        /// Binds an image to one state of a custom pet and rewrites that pet's file, converting the
        /// pet to image mode. The image is read and size-checked before the lock is taken, so a bad
        /// file throws without changing anything.
        /// </summary>
        public GripPetDefinition SetCustomPetStateImage(string petId, GripPetState state, string imageFilePath)
        {
            if (string.IsNullOrWhiteSpace(imageFilePath) || !File.Exists(imageFilePath))
                throw new FileNotFoundException("Selected file does not exist.", imageFilePath);

            var ext = Path.GetExtension(imageFilePath).ToLowerInvariant();
            if (!IsSupportedImageExtension(ext))
                throw new InvalidDataException("Unsupported image type: " + ext);

            var imageData = ReadImageData(imageFilePath);
            lock (_sync)
            {
                // Only the custom list is searched, so a built-in id throws below instead of
                // editing a built-in pet.
                var pet = _customPets.FirstOrDefault(p => string.Equals(p.Id, petId, StringComparison.OrdinalIgnoreCase));
                if (pet == null || pet.IsBuiltIn)
                    throw new InvalidOperationException("Only custom pets can bind per-state images.");

                pet.SchemaVersion = 2;
                pet.Mode = "image";
                // A pet with no image yet gets a main image taken from this first upload, so it
                // has a base picture even when the state bound is not idle.
                pet.Image = pet.Image ?? new GripPetImageData { MimeType = imageData.MimeType, Base64 = imageData.Base64 };
                pet.Image.StateImages = pet.Image.StateImages ??
                                         new Dictionary<string, GripPetImageData>(StringComparer.OrdinalIgnoreCase);
                // State images are stored under the state's string key in a case-insensitive map;
                // binding the same state twice replaces the earlier image.
                var key = GripPetStateNames.ToKey(state);
                pet.Image.StateImages[key] = imageData;
                // The idle image doubles as the main image: binding Idle always replaces it, and
                // binding any other state replaces it only while the main image is empty.
                if (state == GripPetState.Idle || string.IsNullOrWhiteSpace(pet.Image.Base64))
                {
                    pet.Image.MimeType = imageData.MimeType;
                    pet.Image.Base64 = imageData.Base64;
                }

                // Writes back to the file the pet was loaded from, so it keeps its original file
                // name; the directory-plus-id path is only used when no source path is known.
                var outPath = !string.IsNullOrWhiteSpace(pet.SourceFilePath)
                    ? pet.SourceFilePath
                    : Path.Combine(PetsDirectory, pet.Id + FileExtension);
                Directory.CreateDirectory(PetsDirectory);
                File.WriteAllText(outPath, SerializePet(pet), Encoding.UTF8);
            }

            ReloadCustomPets();
            return GetActivePet(petId);
        }

        /// <summary>
        /// Returns false for a blank id, an id that is not a loaded custom pet, or a delete that
        /// throws; in that last case the catalog is not reloaded.
        /// </summary>
        public bool DeleteCustomPet(string petId)
        {
            if (string.IsNullOrWhiteSpace(petId))
                return false;
            string deletePath = null;
            lock (_sync)
            {
                var pet = _customPets.FirstOrDefault(p => string.Equals(p.Id, petId, StringComparison.OrdinalIgnoreCase));
                if (pet == null || pet.IsBuiltIn)
                    return false;
                // Only the path is captured under the lock; the file system call happens after it
                // is released.
                deletePath = pet.SourceFilePath;
            }

            // A pet whose file is already gone still counts as deleted: the reload drops it and
            // the method returns true.
            if (!string.IsNullOrEmpty(deletePath))
            {
                try
                {
                    if (File.Exists(deletePath))
                        File.Delete(deletePath);
                }
                catch
                {
                    return false;
                }
            }

            ReloadCustomPets();
            return true;
        }

        /// <summary>
        /// Produces indented JSON with JsonOpts; this is the exact format written for reference,
        /// imported and edited pets.
        /// </summary>
        public static string SerializePet(GripPetDefinition pet)
        {
            return JsonSerializer.Serialize(pet, JsonOpts);
        }

        /// <summary>
        /// Tolerant parse for hand-written / AI-generated .502pet files: strict typed parse first,
        /// then tolerant dynamic fallback for broken shapes (different key casing, string[] frames,
        /// text around the JSON object, row width mismatch, etc.).
        /// </summary>
        public static GripPetDefinition TryParsePetJson(string json)
        {
            // Returns null instead of throwing for any unusable input, which is what lets
            // ReloadCustomPets skip bad files.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Strips surrounding prose such as an AI reply's explanation, keeping only the text
            // from the first "{" to the last "}".
            var text = ExtractJsonObject(json);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            GripPetDefinition def = null;
            try
            {
                // Only JsonException is caught here; other exceptions from the typed parse
                // propagate to the caller.
                def = JsonSerializer.Deserialize<GripPetDefinition>(text, JsonOpts);
            }
            catch (JsonException)
            {
                def = null;
            }

            // The fallback runs when the typed parse failed, or when a pixel pet came back with no
            // root frames and no populated states, which is what wrongly shaped frames produce.
            if (def == null || (string.Equals(def.Mode, "pixel", StringComparison.OrdinalIgnoreCase)
                                && (def.Pixel == null || (def.Pixel.Frames.Count == 0 &&
                                    (def.Pixel.States == null || def.Pixel.States.Count == 0)))))
            {
                // Typed shape failed (or empty) → tolerant dynamic parser.
                def = TryParseTolerantPixelPet(text) ?? def;
            }

            if (def == null)
                return null;

            // A missing mode means "dots"; any other mode is trimmed and lowercased so the switch
            // below can match "Pixel " as "pixel".
            def.Mode = string.IsNullOrWhiteSpace(def.Mode) ? "dots" : def.Mode.Trim().ToLowerInvariant();
            // Zero or negative rates become 8; the result is then held within 0.5 to 24, so 30
            // becomes 24 and 0.2 becomes 0.5.
            def.Fps = Math.Clamp(def.Fps <= 0 ? 8.0 : def.Fps, 0.5, 24.0);
            def.BouncePx = Math.Clamp(def.BouncePx, 0, 3);
            // Each name fills in for the other when blank, and "Custom Pet" is used only when both
            // are blank.
            if (string.IsNullOrWhiteSpace(def.Name))
                def.Name = string.IsNullOrWhiteSpace(def.NameEn) ? "Custom Pet" : def.NameEn;
            if (string.IsNullOrWhiteSpace(def.NameEn))
                def.NameEn = def.Name;

            // Normalization runs before the usable check, so a pixel pet whose only content is in
            // states gets its root frames filled from them first.
            if (def.Mode == "pixel" && def.Pixel != null)
                NormalizePixelData(def.Pixel);

            // Decides per mode whether there is anything to draw. Pixel pets need at least 4×4 and
            // some frames; svg_paths needs a positive view box and frames; image needs a main
            // image or at least one non-empty state image; any unknown mode is rejected.
            var usable = def.Mode switch
            {
                "dots" => true,
                "pixel" => def.Pixel != null && def.Pixel.Width >= 4 && def.Pixel.Height >= 4
                           && (def.Pixel.Frames.Count > 0 ||
                               (def.Pixel.States != null && def.Pixel.States.Count > 0 &&
                                def.Pixel.States.Values.Any(v => v.Count > 0))),
                "svg_paths" => def.SvgPaths != null && def.SvgPaths.ViewBoxWidth > 0 && def.SvgPaths.ViewBoxHeight > 0
                               && (def.SvgPaths.Frames.Count > 0 ||
                                   (def.SvgPaths.States != null && def.SvgPaths.States.Count > 0 &&
                                    def.SvgPaths.States.Values.Any(v => v.Count > 0))),
                "image" => def.Image != null && (
                               !string.IsNullOrWhiteSpace(def.Image.Base64) ||
                               (def.Image.StateImages != null && def.Image.StateImages.Count > 0 &&
                                def.Image.StateImages.Values.Any(v => !string.IsNullOrWhiteSpace(v.Base64)))),
                _ => false
            };
            return usable ? def : null;
        }

        /// <summary>
        /// Picks the Chinese name unless the app is in English, and in either language falls back
        /// to the other name when the preferred one is blank.
        /// </summary>
        public static string GetLocalizedName(GripPetDefinition pet)
        {
            if (!AppLocalization.IsEnglish)
            {
                return string.IsNullOrWhiteSpace(pet.Name) ? pet.NameEn : pet.Name;
            }

            return string.IsNullOrWhiteSpace(pet.NameEn) ? pet.Name : pet.NameEn;
        }

        /// <summary>
        /// Expects an already-lowercased extension including the dot; both callers lowercase it
        /// first.
        /// </summary>
        private static bool IsSupportedImageExtension(string ext)
        {
            return ext == ".gif" || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp";
        }

        /// <summary>
        /// Reads the whole file and stores it as Base64 with a MIME type taken from the extension,
        /// so the pet file is self-contained and no longer needs the original image.
        /// </summary>
        private static GripPetImageData ReadImageData(string sourceFilePath)
        {
            var ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();
            var bytes = File.ReadAllBytes(sourceFilePath);
            // Rejects empty files and files larger than MaxImportImageBytes; the bytes are not
            // checked to actually be an image.
            if (bytes.Length <= 0 || bytes.Length > MaxImportImageBytes)
                throw new InvalidDataException("Image file must be non-empty and under 4 MB.");

            // Any extension not listed, which for the current callers can only be ".png", maps to
            // "image/png".
            string mime = ext switch
            {
                ".gif" => "image/gif",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".bmp" => "image/bmp",
                _ => "image/png"
            };

            return new GripPetImageData
            {
                MimeType = mime,
                Base64 = Convert.ToBase64String(bytes)
            };
        }
        /// <summary>
        /// For "Sure! {\"id\":\"a\"} Enjoy" it returns {"id":"a"}; text with no braces, or a "}"
        /// before the first "{", is returned trimmed and unchanged, and parsing it then fails.
        /// </summary>
        private static string ExtractJsonObject(string raw)
        {
            var trimmed = raw.Trim();
            var first = trimmed.IndexOf('{');
            var last = trimmed.LastIndexOf('}');
            if (first >= 0 && last > first)
                return trimmed.Substring(first, last - first + 1);
            return trimmed;
        }

        /// <summary>
        /// Navigate the DOM tolerantly when strict record parsing rejects the pet (different key casing,
        /// frames as string[], missing states, etc.).
        /// Never throws; returns null when the payload is unusable.
        /// </summary>
        private static GripPetDefinition TryParseTolerantPixelPet(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json, DocOpts))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                        return null;

                    // A missing mode counts as pixel here, but an explicit non-pixel mode ends the
                    // fallback, since only pixel layouts are repaired.
                    var modeProp = ReadStringProp(root, "mode") ?? "pixel";
                    if (!string.Equals(modeProp, "pixel", StringComparison.OrdinalIgnoreCase))
                        return null;

                    JsonElement pixel = default;
                    bool hasPixel = false;
                    // The key is matched case-insensitively and the loop does not stop early, so
                    // if both "pixel" and "Pixel" are objects, the last one wins.
                    foreach (var p in root.EnumerateObject())
                    {
                        if (string.Equals(p.Name, "pixel", StringComparison.OrdinalIgnoreCase)
                            && p.Value.ValueKind == JsonValueKind.Object)
                        {
                            pixel = p.Value;
                            hasPixel = true;
                        }
                    }

                    if (!hasPixel)
                        return null;

                    // Width and height default to 16 when missing or not integral;
                    // NormalizePixelData later pads or cuts rows to this width.
                    var pixelData = new GripPetPixelData
                    {
                        Width = ReadIntProp(pixel, "width", 16),
                        Height = ReadIntProp(pixel, "height", 16)
                    };

                    foreach (var p in pixel.EnumerateObject())
                    {
                        if (string.Equals(p.Name, "palette", StringComparison.OrdinalIgnoreCase)
                            && p.Value.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var kv in p.Value.EnumerateObject())
                            {
                                // Only string colors are kept; non-string palette values are
                                // dropped without failing the pet.
                                if (kv.Value.ValueKind == JsonValueKind.String)
                                    pixelData.Palette[kv.Name] = kv.Value.GetString() ?? string.Empty;
                            }
                        }
                        else if (string.Equals(p.Name, "frames", StringComparison.OrdinalIgnoreCase)
                                 && p.Value.ValueKind == JsonValueKind.Array)
                        {
                            CollectPixelFrames(p.Value, pixelData.Frames);
                        }
                        else if (string.Equals(p.Name, "states", StringComparison.OrdinalIgnoreCase)
                                 && p.Value.ValueKind == JsonValueKind.Object)
                        {
                            // State names are trimmed and lowercased, so "Idle" and " idle"
                            // collapse into one key and the later one overwrites the earlier.
                            pixelData.States = pixelData.States ??
                                                new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
                            foreach (var sp in p.Value.EnumerateObject())
                            {
                                if (sp.Value.ValueKind != JsonValueKind.Array)
                                    continue;
                                var bucket = new List<List<string>>();
                                CollectPixelFrames(sp.Value, bucket);
                                // A state whose array yields no frames is left out rather than
                                // stored empty.
                                if (bucket.Count > 0)
                                    pixelData.States[sp.Name.Trim().ToLowerInvariant()] = bucket;
                            }
                        }
                    }

                    // Without any frames the pet is unusable, so the fallback reports failure
                    // instead of returning an empty shell.
                    if (pixelData.Frames.Count == 0 && (pixelData.States == null || pixelData.States.Count == 0))
                        return null;

                    // Every metadata field is read case-insensitively and defaults to empty text
                    // or the same fps and bounce defaults used for imports, leaving
                    // TryParsePetJson to fill names and clamp numbers.
                    return new GripPetDefinition
                    {
                        SchemaVersion = ReadIntProp(root, "schemaVersion", 2),
                        Id = ReadStringProp(root, "id") ?? string.Empty,
                        Name = ReadStringProp(root, "name") ?? string.Empty,
                        NameEn = ReadStringProp(root, "nameEn") ?? string.Empty,
                        Author = ReadStringProp(root, "author") ?? string.Empty,
                        Description = ReadStringProp(root, "description") ?? string.Empty,
                        Mode = "pixel",
                        Fps = ReadDoubleProp(root, "fps", 8.0),
                        BouncePx = ReadDoubleProp(root, "bouncePx", 1.2),
                        Pixel = pixelData
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts both shapes for a frame list. Each nested array of strings becomes one frame,
        /// while bare strings at the top level are gathered into a single extra frame appended
        /// after the nested ones. So ["..", ".."] yields one two-row frame, and [["a"], "b"] yields
        /// the frames ["a"] and ["b"].
        /// </summary>
        private static void CollectPixelFrames(JsonElement framesArray, List<List<string>> target)
        {
            // Flat frame: bare string[]
            var flat = new List<string>();
            foreach (var element in framesArray.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Array)
                {
                    var buf = new List<string>();
                    foreach (var row in element.EnumerateArray())
                    {
                        if (row.ValueKind == JsonValueKind.String)
                            buf.Add(row.GetString() ?? string.Empty);
                    }
                    // Nested arrays with no string rows are dropped, so a frame made only of
                    // numbers adds nothing.
                    if (buf.Count > 0)
                        target.Add(buf);
                }
                else if (element.ValueKind == JsonValueKind.String)
                {
                    flat.Add(element.GetString() ?? string.Empty);
                }
            }
            if (flat.Count > 0)
                target.Add(flat);
        }

        /// <summary>
        /// Removes palette entries that would paint transparent pixels, forces every row to the
        /// declared width, and makes sure root frames exist when only states were given. Row count
        /// is not checked against the height.
        /// </summary>
        private static void NormalizePixelData(GripPetPixelData pixel)
        {
            // Entries for a blank key, for "." or for the value "transparent" are dropped, keeping
            // "." free to mean a transparent pixel.
            foreach (var key in pixel.Palette
                         .Where(kv => string.IsNullOrWhiteSpace(kv.Key) || kv.Key == "." ||
                                      string.Equals(kv.Value, "transparent", StringComparison.OrdinalIgnoreCase))
                         .Select(kv => kv.Key)
                         .ToList())
            {
                pixel.Palette.Remove(key);
            }

            var w = pixel.Width;
            // Widths below 4 are left untouched; TryParsePetJson then rejects such a pet as
            // unusable.
            if (w < 4)
                return;

            NormalizeFrameList(pixel.Frames, w);
            if (pixel.States != null)
            {
                foreach (var framesInState in pixel.States.Values)
                    NormalizeFrameList(framesInState, w);
            }

            // If root frames are empty, promote idle (or the first populated state) so the pet has a base sprite.
            if (pixel.Frames.Count == 0 && pixel.States != null)
            {
                // The root frames become the very same list object as the idle state, not a copy,
                // so a later change to one shows in the other.
                if (pixel.States.TryGetValue("idle", out var idle) && idle.Count > 0)
                    pixel.Frames = idle;
                else
                {
                    var first = pixel.States.Values.FirstOrDefault(v => v.Count > 0);
                    if (first != null) pixel.Frames = first;
                }
            }
        }

        /// <summary>
        /// For width 4: "..AB.." loses trailing dots until it is "..AB"; "ABCDE" has no trailing
        /// dot, so it is cut to "ABCD"; "AB" is padded to "AB.."; a null row becomes "....".
        /// </summary>
        private static void NormalizeFrameList(List<List<string>> frames, int width)
        {
            if (frames == null)
                return;

            foreach (var frame in frames)
            {
                for (int r = 0; r < frame.Count; r++)
                {
                    var row = frame[r] ?? string.Empty;
                    // Trim trailing "." padding while row is wider than target (common in hand-authored / AI pets).
                    while (row.Length > width && row.EndsWith(".", StringComparison.Ordinal))
                        row = row.Substring(0, row.Length - 1);

                    if (row.Length > width)
                        row = row.Substring(0, width);
                    else if (row.Length < width)
                        row = row.PadRight(width, '.');

                    frame[r] = row;
                }
            }
        }

        /// <summary>
        /// Returns the first property whose name matches case-insensitively and whose value is a
        /// string; a match with another value type is skipped and the search continues.
        /// </summary>
        private static string ReadStringProp(JsonElement obj, string name)
        {
            foreach (var p in obj.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.String)
                {
                    return p.Value.GetString();
                }
            }
            return null;
        }

        /// <summary>
        /// A number that does not fit an Int32, such as 16.5 or 1e12, is passed over like a
        /// non-number, so the fallback is returned unless a later match fits.
        /// </summary>
        private static int ReadIntProp(JsonElement obj, string name, int fallback)
        {
            foreach (var p in obj.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.Number)
                {
                    if (p.Value.TryGetInt32(out var n))
                        return n;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Same lookup rule as ReadIntProp, but for any JSON number; the result is not clamped
        /// here.
        /// </summary>
        private static double ReadDoubleProp(JsonElement obj, string name, double fallback)
        {
            foreach (var p in obj.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.Number)
                {
                    if (p.Value.TryGetDouble(out var d))
                        return d;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Called under _sync from ImportFromFile. A base id matching a built-in pet is first
        /// prefixed, so "pixel-cat" becomes "custom-pixel-cat" before the numbered search starts.
        /// </summary>
        private string EnsureUniqueCustomId(string rawId)
        {
            var baseId = SanitizeId(rawId);
            if (_builtInPets.Any(b => string.Equals(b.Id, baseId, StringComparison.OrdinalIgnoreCase)))
                baseId = "custom-" + baseId;

            var candidate = baseId;
            int n = 2;
            // Uniqueness is checked against files on disk and the ids of loaded custom pets, which
            // may sit under another file name: with "cat" taken, the result is "cat-2", then "cat-3".
            while (File.Exists(Path.Combine(PetsDirectory, candidate + FileExtension))
                   || _customPets.Any(p => string.Equals(p.Id, candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = baseId + "-" + n++;
            return candidate;
        }

        /// <summary>
        /// Keeps lowercase ASCII letters, digits, "-" and "_", turns whitespace into "-", drops
        /// everything else, then trims "-" and "_" from both ends; "  My Cat! " becomes "my-cat".
        /// Runs of spaces give runs of hyphens, as "a  b" becomes "a--b".
        /// </summary>
        private static string SanitizeId(string raw)
        {
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw.Trim().ToLowerInvariant())
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                    sb.Append(ch);
                else if (char.IsWhiteSpace(ch))
                    sb.Append('-');
            }
            var result = sb.ToString().Trim('-', '_');
            // If nothing survives, for example a name with no ASCII letters or digits, the id is
            // "pet-" followed by the first 4 bytes of the name's SHA-256 in hex, so the same file
            // gets the same id on every reload and different names get different ids.
            return string.IsNullOrEmpty(result)
                ? "pet-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim()))).Substring(0, 8).ToLowerInvariant()
                : result;
        }
    }
}
