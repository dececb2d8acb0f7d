namespace Ivy {
    // сохранить все записи для периодических запросов синхронизации
    // в случае успеха вернет версию сохраненной таблицы
    public class SaveResponse : CloudResponse {
        /// <summary>
        /// The table version the server gives back after a successful save.
        /// </summary>
        public int version;
    }
}
