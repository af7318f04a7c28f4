/*
 * Translates the launcher's Portuguese interface strings into English or Spanish through one
 * static lookup table keyed by the exact Portuguese text. Get reads LanguagePacks.Selected on each
 * call. With Portuguese selected it returns the argument as is; with any other selection it looks
 * the text up and picks a column from the matching row. Text with no row comes back unchanged in
 * Portuguese, so a missing entry shows untranslated instead of failing. Some entries are sentence
 * fragments with their surrounding spaces included, such as " Nova tentativa em " and "
 * segundos.", so each piece is found only when looked up with that exact spacing.
 */
using System;
using System.Collections.Generic;

namespace CallaVex {
    /// <summary>
    /// Each row's array holds the English text at index 0 and the Spanish text at index 1, and Get
    /// depends on that order and on both slots being present. The collection initializer fills the
    /// table through Add, so a repeated key would throw while the type initializes, and every later
    /// use of this class would then fail as well. Repeated values are allowed, since only keys must
    /// be unique: "Verificando atualizações..." and "Consultando atualizações..." both map to
    /// "Checking for updates...".
    /// </summary>
    internal static class LauncherText {
        /// <summary>
        /// Keys are matched with StringComparer.Ordinal. The caller's text must be identical to the
        /// key, including case, accents and leading or trailing spaces. That is why "Configurações"
        /// and "CONFIGURAÇÕES" are separate entries. It is also why the unaccented "Instalacao do
        /// JALVALOR" and "Consultando o jogo completo disponivel..." must be passed without accents
        /// to be found.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "REPARAR ARQUIVOS", new[] { "REPAIR FILES", "REPARAR ARCHIVOS" } },
            { "JOGAR", new[] { "PLAY", "JUGAR" } },
            { "ATUALIZAÇÃO", new[] { "UPDATE", "ACTUALIZACIÓN" } },
            { "Versão ", new[] { "Version ", "Versión " } },
            { "Estado da atualização", new[] { "Update status", "Estado de la actualización" } },
            { "Pronto para jogar.", new[] { "Ready to play.", "Listo para jugar." } },
            { "Reparar arquivos", new[] { "Repair files", "Reparar archivos" } },
            { "Baixa novamente o cliente completo pelo link oficial e repara a instalação.", new[] { "Downloads the full client again from the official source and repairs the installation.", "Vuelve a descargar el cliente completo desde la fuente oficial y repara la instalación." } },
            { "Verificando atualizações...", new[] { "Checking for updates...", "Buscando actualizaciones..." } },
            { "Link externo bloqueado.", new[] { "External link blocked.", "Enlace externo bloqueado." } },
            { "Não foi possível abrir o link.", new[] { "Could not open the link.", "No se pudo abrir el enlace." } },
            { "Notícias indisponíveis no momento.", new[] { "News is currently unavailable.", "Las noticias no están disponibles en este momento." } },
            { "Nenhuma notícia publicada.", new[] { "No news has been published.", "No hay noticias publicadas." } },
            { "O launcher vai baixar novamente o jogo completo", new[] { "The launcher will download the full game again", "El launcher volverá a descargar el juego completo" } },
            { " pelo link oficial e reparar os arquivos da instalação.", new[] { " from the official source and repair the installed files.", " desde la fuente oficial y reparará los archivos instalados." } },
            { " (aproximadamente ", new[] { " (approximately ", " (aproximadamente " } },
            { "Não foi possível iniciar o reparo.", new[] { "Could not start the repair.", "No se pudo iniciar la reparación." } },
            { "Carregando o catálogo seguro do jogo...", new[] { "Loading the authenticated game catalog...", "Cargando el catálogo autenticado del juego..." } },
            { "Catálogo completo ausente ou sem assinatura válida.", new[] { "The full catalog is missing or has an invalid signature.", "El catálogo completo no está disponible o su firma no es válida." } },
            { "Não foi possível preparar o pacote de reparo completo.", new[] { "Could not prepare the full repair package.", "No se pudo preparar el paquete de reparación completa." } },
            { "Reparo completo baixado. Feche o jogo para instalar.", new[] { "Full repair downloaded. Close the game to install it.", "Reparación completa descargada. Cierra el juego para instalarla." } },
            { "Reparo completo validado. Aplicando...", new[] { "Full repair verified. Applying...", "Reparación completa verificada. Aplicando..." } },
            { "Não foi possível reparar os arquivos.", new[] { "Could not repair the files.", "No se pudieron reparar los archivos." } },
            { "Consultando atualizações...", new[] { "Checking for updates...", "Buscando actualizaciones..." } },
            { "Manifesto de atualização vazio ou inválido.", new[] { "The update manifest is empty or invalid.", "El manifiesto de actualización está vacío o no es válido." } },
            { "Versão do manifesto inválida.", new[] { "Invalid manifest version.", "Versión del manifiesto no válida." } },
            { "Manifesto de atualização sem assinatura válida.", new[] { "The update manifest has an invalid signature.", "La firma del manifiesto de actualización no es válida." } },
            { "A hospedagem publicou uma versão anterior à deste launcher.", new[] { "The server published an older version than this launcher.", "El servidor publicó una versión anterior a la de este launcher." } },
            { "Carregando catálogo-base seguro do cliente...", new[] { "Loading the authenticated client base catalog...", "Cargando el catálogo base autenticado del cliente..." } },
            { "Catálogo-base do cliente ausente ou sem assinatura válida.", new[] { "The client base catalog is missing or has an invalid signature.", "El catálogo base del cliente no está disponible o su firma no es válida." } },
            { "Verificando todos os arquivos do cliente...", new[] { "Verifying all client files...", "Verificando todos los archivos del cliente..." } },
            { "Arquivos verificados. Pronto para jogar.", new[] { "Files verified. Ready to play.", "Archivos verificados. Listo para jugar." } },
            { "Arquivo ausente ou alterado. Preparando reparo completo...", new[] { "Missing or modified file. Preparing a full repair...", "Archivo ausente o modificado. Preparando una reparación completa..." } },
            { "Atualização encontrada. Preparando arquivos...", new[] { "Update found. Preparing files...", "Actualización encontrada. Preparando archivos..." } },
            { "Não foi possível preparar o pacote de atualização.", new[] { "Could not prepare the update package.", "No se pudo preparar el paquete de actualización." } },
            { "Atualização baixada. Feche o jogo para instalar.", new[] { "Update downloaded. Close the game to install it.", "Actualización descargada. Cierra el juego para instalarla." } },
            { "Atualização validada. Aplicando...", new[] { "Update verified. Applying...", "Actualización verificada. Aplicando..." } },
            { "Falha ao verificar a atualização: ", new[] { "Update verification failed: ", "Error al verificar la actualización: " } },
            { " Nova tentativa em ", new[] { " Retrying in ", " Nuevo intento en " } },
            { " segundos.", new[] { " seconds.", " segundos." } },
            { "Jogo fechado. Aplicando atualização...", new[] { "Game closed. Applying the update...", "Juego cerrado. Aplicando la actualización..." } },
            { "Jogo fechado. Aplicando reparo completo...", new[] { "Game closed. Applying the full repair...", "Juego cerrado. Aplicando la reparación completa..." } },
            { "O instalador da atualização não iniciou.", new[] { "The update installer did not start.", "El instalador de la actualización no se inició." } },
            { "Falha ao iniciar a atualização: ", new[] { "Could not start the update: ", "No se pudo iniciar la actualización: " } },
            { "Resposta do manifesto não autorizada.", new[] { "Unauthorized manifest response.", "Respuesta del manifiesto no autorizada." } },
            { "Manifesto excedeu o limite permitido.", new[] { "The manifest exceeded the size limit.", "El manifiesto superó el límite de tamaño." } },
            { "Resposta do catálogo completo não autorizada.", new[] { "Unauthorized full catalog response.", "Respuesta del catálogo completo no autorizada." } },
            { "Catálogo completo excedeu o limite permitido.", new[] { "The full catalog exceeded the size limit.", "El catálogo completo superó el límite de tamaño." } },
            { "Catálogo completo vazio.", new[] { "The full catalog is empty.", "El catálogo completo está vacío." } },
            { "Manifesto de atualização incompleto.", new[] { "The update manifest is incomplete.", "El manifiesto de actualización está incompleto." } },
            { "Pacote já baixado. Validando...", new[] { "Package already downloaded. Verifying...", "Paquete ya descargado. Verificando..." } },
            { "Baixando a atualização...", new[] { "Downloading the update...", "Descargando la actualización..." } },
            { "A atualização baixada falhou na verificação de integridade.", new[] { "The downloaded update failed the integrity check.", "La actualización descargada no superó la comprobación de integridad." } },
            { "Catálogo completo sem assinatura válida.", new[] { "The full catalog has an invalid signature.", "La firma del catálogo completo no es válida." } },
            { "Cliente completo já baixado. Validando...", new[] { "Full client already downloaded. Verifying...", "Cliente completo ya descargado. Verificando..." } },
            { "Baixando novamente o cliente completo para reparar a instalação...", new[] { "Downloading the full client again to repair the installation...", "Volviendo a descargar el cliente completo para reparar la instalación..." } },
            { "Baixando o cliente completo para reparar a instalação...", new[] { "Downloading the full client to repair the installation...", "Descargando el cliente completo para reparar la instalación..." } },
            { "O cliente completo baixado falhou na verificação de integridade.", new[] { "The downloaded full client failed the integrity check.", "El cliente completo descargado no superó la comprobación de integridad." } },
            { "Endereço de atualização não autorizado.", new[] { "Unauthorized update address.", "Dirección de actualización no autorizada." } },
            { "Tamanho de download inválido.", new[] { "Invalid download size.", "Tamaño de descarga no válido." } },
            { "Resposta de download não autorizada.", new[] { "Unauthorized download response.", "Respuesta de descarga no autorizada." } },
            { "Tamanho ou resposta do pacote diverge do manifesto.", new[] { "The package size or response does not match the manifest.", "El tamaño o la respuesta del paquete no coincide con el manifiesto." } },
            { "A retomada do download retornou um intervalo inválido.", new[] { "The resumed download returned an invalid range.", "La descarga reanudada devolvió un intervalo no válido." } },
            { "Pacote excedeu o tamanho permitido.", new[] { "The package exceeded the size limit.", "El paquete superó el límite de tamaño." } },
            { "Download incompleto.", new[] { "Incomplete download.", "Descarga incompleta." } },
            { "Limite de janelas atingido.", new[] { "The window limit has been reached.", "Se alcanzó el límite de ventanas." } },
            { "jalvalor.exe não foi encontrado na pasta do cliente.", new[] { "jalvalor.exe was not found in the client folder.", "No se encontró jalvalor.exe en la carpeta del cliente." } },
            { "A verificação completa ainda não foi concluída.", new[] { "The full verification has not finished yet.", "La verificación completa aún no ha terminado." } },
            { "Verificando segurança antes de jogar...", new[] { "Verifying security before starting the game...", "Verificando la seguridad antes de iniciar el juego..." } },
            { "Alteração ou arquivo ausente detectado. Reparando...", new[] { "Modified or missing file detected. Repairing...", "Se detectó un archivo modificado o ausente. Reparando..." } },
            { "A verificação antes de jogar detectou uma alteração na instalação. O launcher vai reparar os arquivos antes de liberar o jogo.", new[] { "The pre-launch check detected a change in the installation. The launcher will repair the files before starting the game.", "La comprobación previa al inicio detectó un cambio en la instalación. El launcher reparará los archivos antes de iniciar el juego." } },
            { "Os arquivos críticos mudaram durante a verificação.", new[] { "Critical files changed during verification.", "Los archivos críticos cambiaron durante la verificación." } },
            { "O processo do jogo não foi criado.", new[] { "The game process could not be created.", "No se pudo crear el proceso del juego." } },
            { "Cliente iniciado.", new[] { "Client started.", "Cliente iniciado." } },
            { "Não foi possível abrir o cliente: ", new[] { "Could not start the client: ", "No se pudo iniciar el cliente: " } },
            { "Pacote de atualização inválido para instalação.", new[] { "Invalid update package for installation.", "Paquete de actualización no válido para la instalación." } },
            { "O pacote baixado não está mais disponível. Abra o launcher para baixar novamente.", new[] { "The downloaded package is no longer available. Open the launcher to download it again.", "El paquete descargado ya no está disponible. Abre el launcher para volver a descargarlo." } },
            { "O tamanho do pacote baixado mudou antes da instalação.", new[] { "The downloaded package size changed before installation.", "El tamaño del paquete descargado cambió antes de la instalación." } },
            { "Pasta de atualização redirecionada não autorizada.", new[] { "Redirected update folder is not allowed.", "No se permite una carpeta de actualización redirigida." } },
            { "O pacote mudou antes de iniciar a instalação.", new[] { "The package changed before installation started.", "El paquete cambió antes de iniciar la instalación." } },
            { "Caminho de atualização não autorizado.", new[] { "Unauthorized update path.", "Ruta de actualización no autorizada." } },
            { "Pacote de atualização não autenticado.", new[] { "The update package could not be authenticated.", "No se pudo autenticar el paquete de actualización." } },
            { "Não foi possível aplicar a atualização do JALVALOR.", new[] { "Could not apply the JALVALOR update.", "No se pudo aplicar la actualización de JALVALOR." } },
            { "Falha ao reabrir o launcher após o erro de atualização.", new[] { "Could not reopen the launcher after the update error.", "No se pudo volver a abrir el launcher después del error de actualización." } },
            { "Caminho de reparo não autorizado.", new[] { "Unauthorized repair path.", "Ruta de reparación no autorizada." } },
            { "Parâmetros do reparo completo são inválidos.", new[] { "Invalid full repair parameters.", "Parámetros de reparación completa no válidos." } },
            { "Pacote completo não corresponde ao catálogo.", new[] { "The full package does not match the catalog.", "El paquete completo no coincide con el catálogo." } },
            { "Pacote completo não autenticado.", new[] { "The full package could not be authenticated.", "No se pudo autenticar el paquete completo." } },
            { "O tamanho expandido do cliente completo diverge do catálogo.", new[] { "The extracted client size does not match the catalog.", "El tamaño del cliente extraído no coincide con el catálogo." } },
            { "Não foi possível reparar a instalação do JALVALOR.", new[] { "Could not repair the JALVALOR installation.", "No se pudo reparar la instalación de JALVALOR." } },
            { "Falha ao reabrir o launcher depois do reparo.", new[] { "Could not reopen the launcher after repair.", "No se pudo volver a abrir el launcher después de la reparación." } },
            { "Arquivo ZIP inválido.", new[] { "Invalid ZIP file.", "Archivo ZIP no válido." } },
            { "O pacote de atualização descompactado excede o limite.", new[] { "The extracted update package exceeds the size limit.", "El paquete de actualización extraído supera el límite de tamaño." } },
            { "Processo de origem da atualização inválido.", new[] { "Invalid update parent process.", "Proceso de origen de la actualización no válido." } },
            { "O launcher não foi encerrado a tempo de aplicar a atualização.", new[] { "The launcher did not close in time to apply the update.", "El launcher no se cerró a tiempo para aplicar la actualización." } },
            { "Outra atualização ainda está sendo aplicada nesta instalação. Tente novamente após ela terminar.", new[] { "Another update is still being applied to this installation. Try again when it finishes.", "Se está aplicando otra actualización a esta instalación. Inténtalo de nuevo cuando termine." } },
            { "Pasta de recuperação redirecionada não autorizada.", new[] { "Redirected recovery folder is not allowed.", "No se permite una carpeta de recuperación redirigida." } },
            { "Caminho de atualização inválido.", new[] { "Invalid update path.", "Ruta de actualización no válida." } },
            { "Destino de atualização inválido.", new[] { "Invalid update destination.", "Destino de actualización no válido." } },
            { "Caminho redirecionado não autorizado na atualização.", new[] { "Redirected paths are not allowed in updates.", "No se permiten rutas redirigidas en las actualizaciones." } },
            { "Erro desconhecido.", new[] { "Unknown error.", "Error desconocido." } },
            { "Configurações", new[] { "Settings", "Configuración" } },
            { "CONFIGURAÇÕES", new[] { "SETTINGS", "CONFIGURACIÓN" } },
            { "Janela #1", new[] { "Window #1", "Ventana #1" } },
            { "Janela #2", new[] { "Window #2", "Ventana #2" } },
            { "Janela #3", new[] { "Window #3", "Ventana #3" } },
            { "Jogo", new[] { "Game", "Juego" } },
            { "Vídeo", new[] { "Video", "Vídeo" } },
            { "Áudio", new[] { "Audio", "Audio" } },
            { "Restaurar padrão", new[] { "Restore defaults", "Restaurar valores" } },
            { "Salvar", new[] { "Save", "Guardar" } },
            { "Fechar", new[] { "Close", "Cerrar" } },
            { "Login salvo", new[] { "Saved login", "Usuario guardado" } },
            { "Perfil de desempenho", new[] { "Performance profile", "Perfil de rendimiento" } },
            { "Alto desempenho", new[] { "High performance", "Alto rendimiento" } },
            { "Equilibrado", new[] { "Balanced", "Equilibrado" } },
            { "Baixo consumo", new[] { "Power saving", "Ahorro de energía" } },
            { "Resolução", new[] { "Resolution", "Resolución" } },
            { "Modo janela", new[] { "Windowed mode", "Modo ventana" } },
            { "Cores em 32 bits", new[] { "32-bit color", "Color de 32 bits" } },
            { "Habilitar efeitos sonoros", new[] { "Enable sound effects", "Activar efectos de sonido" } },
            { "Volume dos efeitos sonoros", new[] { "Sound effects volume", "Volumen de efectos de sonido" } },
            { "Habilitar música de fundo", new[] { "Enable background music", "Activar música de fondo" } },
            { "Volume da música de fundo", new[] { "Background music volume", "Volumen de música de fondo" } },
            { "Áudio em segundo plano", new[] { "Background audio", "Audio en segundo plano" } },
            { "Silenciar todo o áudio", new[] { "Mute all audio", "Silenciar todo el audio" } },
            { "Silenciar apenas a música", new[] { "Mute music only", "Silenciar solo la música" } },
            { "Manter áudio ativo", new[] { "Keep audio on", "Mantener el audio activo" } },
            { "Idioma", new[] { "Language", "Idioma" } },
            { "Altere o idioma no topo do launcher.", new[] { "Change the language at the top of the launcher.", "Cambia el idioma en la parte superior del launcher." } },
            { "Feche todas as janelas do jogo para mudar o idioma.", new[] { "Close all game windows to change the language.", "Cierra todas las ventanas del juego para cambiar el idioma." } },
            { "Verificando arquivos do idioma...", new[] { "Verifying language files...", "Verificando archivos del idioma..." } },
            { "Baixando arquivos do idioma...", new[] { "Downloading language files...", "Descargando archivos del idioma..." } },
            { "Idioma verificado. Pronto para jogar.", new[] { "Language verified. Ready to play.", "Idioma verificado. Listo para jugar." } },
            { "Não foi possível instalar o idioma. A seleção anterior foi mantida.", new[] { "Could not install the language. The previous selection was kept.", "No se pudo instalar el idioma. Se mantuvo la selección anterior." } },
            { "A atualização não foi aplicada; a instalação foi preservada. Feche e abra o launcher para tentar novamente.", new[] { "The update was not applied; your installation was preserved. Close and reopen the launcher to try again.", "La actualización no se aplicó; se conservó la instalación. Cierra y vuelve a abrir el launcher para intentarlo de nuevo." } },
            { "Instalacao do JALVALOR", new[] { "JALVALOR installation", "Instalación de JALVALOR" } },
            { "Consultando o jogo completo disponivel...", new[] { "Checking the available full game...", "Consultando el juego completo disponible..." } },
            { "Baixando o jogo completo... ", new[] { "Downloading the full game... ", "Descargando el juego completo... " } },
            { "Conferindo os arquivos baixados...", new[] { "Verifying downloaded files...", "Verificando archivos descargados..." } }
        };

        /// <summary>
        /// Returns the text to show for a Portuguese source string in the selected language. The
        /// argument serves as both the lookup key and the fallback, so callers pass the Portuguese
        /// wording and get it back whenever no translation applies. When a language other than
        /// Portuguese is selected, the argument must not be null, because Dictionary.TryGetValue
        /// throws ArgumentNullException on a null key. With Portuguese selected the lookup is
        /// skipped, so a null argument comes back as null.
        /// </summary>
        internal static string Get(string portuguese) {
            // TryGetValue fills this only when the key is found, and it is read only on that path.
            string[] translated;
            // The Portuguese check runs first, so the source language never touches the table. The
            // || short-circuits, so the lookup runs only for other languages and translated is
            // read only when it succeeded. For example, with "en" selected, Get("Jogo") finds its
            // row and continues, while Get("Nível 10") finds no row and returns "Nível 10"
            // unchanged.
            if (LanguagePacks.Selected == "pt" || !Texts.TryGetValue(portuguese, out translated)) return portuguese;
            // Only "en" selects index 0. Every other selection, including a null one or a code the
            // table has no column for, selects index 1, the Spanish text. For example,
            // Get("Salvar") returns "Save" under "en", and "Guardar" under any selection other
            // than "pt" or "en".
            return translated[LanguagePacks.Selected == "en" ? 0 : 1];
        }
    }
}
