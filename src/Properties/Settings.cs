namespace BI_data.Properties {
    
    // Этот класс позволяет обрабатывать определенные события в классе параметров.
    internal sealed partial class Settings {
        
        /// <summary>
        /// Списки (StringCollection), измененные на месте через Add/Remove/индексатор, Mono не
        /// считает измененными и Save() их не пишет. Повторное присваивание перед сохранением
        /// помечает их для записи.
        /// </summary>
        public override void Save() {
            this.BitrixDomainAddresses = this.BitrixDomainAddresses;
            this.Databases = this.Databases;
            base.Save();
        }
    }
}
