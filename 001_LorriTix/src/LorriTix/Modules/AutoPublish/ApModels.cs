namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Bir profilin tek çıkış tanımı: biçim, ad şablonu, hedef klasör ve seçenekler.
    /// </summary>
    public sealed class ApOutput
    {
        /// <summary>Bu çıkış çalıştırılsın mı.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>PDF/DXF/… (<see cref="ApFormats.All"/>).</summary>
        public string Format { get; set; } = ApFormats.Pdf;

        /// <summary>Çıkış dosyasının ad şablonu.</summary>
        public string NameTemplate { get; set; } = "{FileName}";

        /// <summary>Hedef klasör şablonu.</summary>
        public string TargetFolder { get; set; } = "";

        /// <summary>
        /// Konfigürasyonlu belgeler için hedef: <c>Active</c>, <c>All</c> veya <c>Named</c>
        /// (yalnız <see cref="ConfigFilter"/>'daki adlar).
        /// </summary>
        public string Configs { get; set; } = "Active";

        /// <summary>Çıkış konfigürasyonu ad süzgeci. Boş = <see cref="Configs"/> geçerli.</summary>
        public string ConfigFilter { get; set; } = "";

        /// <summary>Çıktıya mühür basılsın mı.</summary>
        public bool Stamp { get; set; } = true;

        /// <summary>Sayfaları tek dosyada topla.</summary>
        public bool Merge { get; set; } = true;

        /// <summary>Aynı çıkışı sayfa başına ayrıca üret.</summary>
        public bool PerSheet { get; set; }

        /// <summary>Hedef dosya varsa uygulanacak politika.</summary>
        public string Overwrite { get; set; } = "Replace";

        /// <summary>STEP protokolü (ör. 214, 203).</summary>
        public int StepProtocol { get; set; } = 214;

        /// <summary>Düz açınım dışa aktarma seçenekleri (bit alanı).</summary>
        public int FlatOptions { get; set; } = 1 | 4 | 16;

        public ApOutput Clone()
        {
            // A shallow copy is enough because every member is a string, int or bool.
            return (ApOutput)MemberwiseClone();
        }
    }

    /// <summary>
    /// Değişken eşlem satırı: <see cref="Template"/> çözülür ve <see cref="Target"/> değişkenine yazılır.
    /// </summary>
    public sealed class ApVarMap
    {
        public string Target { get; set; } = "";
        public string Template { get; set; } = "";
    }
}
