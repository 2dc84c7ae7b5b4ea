INSERT INTO SearchMessage (JobId, IndexingMessage, DocumentType) VALUES (@JobId, @IndexingMessage, @DocumentType);
