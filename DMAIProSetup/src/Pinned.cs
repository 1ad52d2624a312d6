/*
 * Holds fixed values built into the setup program: a PEM public key, a relative path and hex
 * digest for node.exe, a group of online-package values, a tab-separated table of model files, and
 * the licence agreement text. All of them are const, so each value is copied into the code that
 * reads it when that code is compiled. Changing one therefore needs a rebuild of its readers.
 * Nothing in this class is read from disk or changed at run time.
 */
namespace DMAIProSetup
{
    /// <summary>
    /// Static and internal, so it has no instances and only code in this assembly can name these
    /// constants.
    /// </summary>
    internal static class Pinned
    {
        /// <summary>
        /// The header, base64 body and footer each end with \n. The body must stay exactly as
        /// given, character for character: changing any character gives either a different key or
        /// text that cannot be parsed.
        /// </summary>
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA8CdV1rt1a+e7sFxJpUA4h1Y0cWBxuLrxNBq4pKCsQeQ=\n-----END PUBLIC KEY-----\n";

        /// <summary>
        /// A verbatim string, so backslashes would not be escapes. The path is relative and uses
        /// forward slashes.
        /// </summary>
        public const string NodeFile = @"packages/runtime/node.exe";
        /// <summary>
        /// Holds 64 lowercase hex digits, which is the length of a SHA-256 digest written in hex.
        /// </summary>
        public const string NodeSha256 = "3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237";

        /// <summary>
        /// The two size fields in this group are long rather than int, so they can hold values
        /// above 2,147,483,647.
        /// </summary>
        public const string OnlineBase = @"";
        public const string AppPakSha256 = "";
        public const long AppPakSize = 0L;
        public const string IndexSha256 = "";
        public const long IndexSize = 0L;

        /// <summary>
        /// Holds one record per line, and every line ends with \n, the last one too. Each record
        /// has four tab-separated fields in this order: a relative path under packages/models, a
        /// whole number, 64 hex digits, and a download address. There are nine records. Splitting
        /// on \n gives an empty last piece because of the trailing newline. Some numbers, such as
        /// 5680522464 on the 9B line, are larger than int can hold, so the second field has to be
        /// parsed as long. A new record needs real tabs between its fields, not spaces.
        /// </summary>
        public const string ModelIndex = "packages/models/Qwen3.5-0.8B-Q4_K_M.gguf\t532517120\tbd258782e35f7f458f8aced1adc053e6e92e89bc735ba3be89d38a06121dc517\thttps://huggingface.co/unsloth/Qwen3.5-0.8B-GGUF/resolve/main/Qwen3.5-0.8B-Q4_K_M.gguf\npackages/models/Qwen3.5-2B-Q4_K_M.gguf\t1280835840\taaf42c8b7c3cab2bf3d69c355048d4a0ee9973d48f16c731c0520ee914699223\thttps://huggingface.co/unsloth/Qwen3.5-2B-GGUF/resolve/main/Qwen3.5-2B-Q4_K_M.gguf\npackages/models/Qwen3.5-4B-Q4_K_M.gguf\t2740937888\t00fe7986ff5f6b463e62455821146049db6f9313603938a70800d1fb69ef11a4\thttps://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/main/Qwen3.5-4B-Q4_K_M.gguf\npackages/models/Qwen3.5-9B-Q4_K_M.gguf\t5680522464\t03b74727a860a56338e042c4420bb3f04b2fec5734175f4cb9fa853daf52b7e8\thttps://huggingface.co/unsloth/Qwen3.5-9B-GGUF/resolve/main/Qwen3.5-9B-Q4_K_M.gguf\npackages/models/Qwen3.5-4B-mmproj-F16.gguf\t672423616\tcd88edcf8d031894960bb0c9c5b9b7e1fea6ebee02b9f7ce925a00d12891f864\thttps://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/main/mmproj-F16.gguf\npackages/models/Qwen3-Embedding-0.6B-Q8_0.gguf\t639150592\t06507c7b42688469c4e7298b0a1e16deff06caf291cf0a5b278c308249c3e439\thttps://huggingface.co/Qwen/Qwen3-Embedding-0.6B-GGUF/resolve/main/Qwen3-Embedding-0.6B-Q8_0.gguf\npackages/models/ggml-large-v3-turbo-q5_0.bin\t574041195\t394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2\thttps://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin\npackages/models/ggml-medium-q5_0.bin\t539212467\t19fea4b380c3a618ec4723c3eef2eb785ffba0d0538cf43f8f235e7b3b34220f\thttps://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium-q5_0.bin\npackages/models/ggml-small-q5_1.bin\t190085487\tae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb\thttps://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small-q5_1.bin\n";

        /// <summary>
        /// Line breaks are \n only, never \r\n. Paragraphs are wrapped by hand with hard breaks,
        /// and the section numbers 1 to 8 are part of the text itself, so any edit has to be
        /// rewrapped by hand. The text has non-ASCII characters (guillemets and dashes), so this
        /// source file must stay in an encoding the compiler reads correctly, such as UTF-8.
        /// </summary>
        public const string EulaText = "DMAI PRO — END USER LICENCE AGREEMENT\n\nPlease read this agreement before installing. By installing or using DMAI Pro you accept it.\n\n1. THE SOFTWARE\nDMAI Pro is a messaging assistant for Instagram, Telegram and WhatsApp that runs on your own computer. It includes\nits own AI engines and models, voice reading and tools, and works without sending your customers' messages to any\noutside AI service unless you connect one yourself.\n\n2. TRIAL AND LICENCE\n- You may use every feature free of charge for 7 days from the first start (the trial).\n- After the trial, a licence key is needed. A key is issued for one computer (identified by its computer code) and\n  for the period written in it. Without a valid key the software becomes read-only: incoming messages are still\n  received and kept, but nothing is sent. Your data is never deleted because of the licence.\n- You may not share, sell, copy or change licence keys, or try to bypass the licence check.\n\n3. YOUR DATA\n- Your customers' messages, your settings, your files and your licence stay in the «data» folder on this computer.\n  Uninstalling keeps this folder unless you choose to delete it.\n- You are responsible for your use of Instagram, Telegram and WhatsApp under their own terms, and for the\n  information you give to your customers. Keep regular backups (the app makes encrypted backups).\n\n4. AI ANSWERS\nThe software answers customers with ready answers built from your own information, with flows you build, and with\nAI models. AI answers can be wrong. Check what the assistant says, keep your business information up to date, and use\nmanual approval where accuracy is critical. The publisher is not liable for decisions made from AI answers.\n\n5. LAWFUL USE AND THIRD-PARTY SERVICES\n- You must use the software only as allowed by the laws that apply to you, including export-control and sanctions\n  laws, and by the terms of every outside service you connect (Instagram, WhatsApp, Telegram, payment gateways, cloud AI\n  providers, tunnel providers).\n- Some outside services are not offered in every country. When a service's own published terms say it is not offered\n  in your business's country, the software shows that note, with a link to those terms, on that service's settings\n  card. It never hides, changes or disguises your location, never helps to reach a service that is not offered to you,\n  and the publisher does not provide, resell or relay any outside service itself: you connect your own accounts and\n  keys, and you are responsible for whether you may use them.\n- The country, currency, calendar and other regional settings are only for your own business information; they do\n  not change what the law or an outside service allows.\n\n6. NO WARRANTY\nThe software is provided «as is», without any warranty. To the extent permitted by law, the publisher is not liable\nfor any loss arising from its use.\n\n7. THIRD-PARTY COMPONENTS (included or downloadable, each under its own licence)\nThe full licence texts and notices are in docs\\licenses (index: docs\\licenses\\THIRD-PARTY-NOTICES.txt). These\ncomponents are not the publisher's work; their licences, not this agreement, govern your rights in them.\nPrograms:\n- Node.js — MIT licence (with the licences of its bundled libraries)\n- llama.cpp (llama-server), with libraries built into it (nlohmann/json, cpp-httplib, LLVM OpenMP and others) — MIT licence;\n  LLVM OpenMP: Apache 2.0 with LLVM exceptions\n- whisper.cpp — MIT licence; SDL2 — zlib licence\n- audio.cpp (audiocpp_cli, ShugoAI LLC) — Apache 2.0 licence (the voice replies' local engine; optional package)\n- FFmpeg (LGPL build, unmodified ffmpeg.exe) — GNU LGPL version 3 or later; source code and build details in\n  docs\\licenses\\FFmpeg-NOTICE.txt\n- cloudflared (Cloudflare) — Apache 2.0 licence\n- ngrok agent — not shipped with DMAI Pro. An owner who installs it themselves uses it under ngrok, Inc.'s own Terms of Service (https://ngrok.com/tos); DMAI Pro only starts that copy.\n- Microsoft Edge WebView2 SDK — BSD 3-clause licence (Microsoft)\n- qrcode-generator (Kazuhiko Arase) — MIT licence; fonts Vazirmatn, IBM Plex Sans Arabic and Inter — SIL Open Font\n  Licence 1.1\nAI models (from each model's official model card):\n- Qwen3.5 0.8B, 2B, 4B (with its vision part) and 9B (Alibaba Cloud / Qwen) — Apache 2.0 licence\n- Qwen3 Embedding 0.6B (Alibaba Cloud / Qwen) — Apache 2.0 licence\n- Gemma 4 E2B and E4B (Google) — Apache 2.0 licence\n- Qwen2.5 7B Instruct (Alibaba Cloud / Qwen) — Apache 2.0 licence\n- BGE-M3 (BAAI) — MIT licence\n- Whisper large-v3-turbo, medium and small (OpenAI) — MIT licence\n- MOSS-TTS-Local v1.5 (OpenMOSS) — Apache 2.0 licence (the voice replies' local voice model; downloaded only on the owner's request)\nData: libphonenumber metadata (Google) — Apache 2.0 licence; Unicode CLDR data — Unicode licence v3;\nnotices in docs\\licenses\\THIRD_PARTY_NOTICES-data.md\n\n8. CONTACT\nFor licence keys, renewals and support, contact your seller.\n";
    }
}
