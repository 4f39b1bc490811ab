/*
 * Builds a DNS query message. The constructor sets a Query header with no questions, and
 * AddQuestion collects questions. Data then serializes the header followed by each question, in
 * the order they were added.
 */
using System;
using System.Collections.Generic;

namespace Heijden.DNS
{
    public class Request
    {
        List<Question> questions;

        public Header header;

        public Request()
        {
            header = new Header();
            header.OPCODE = OPCode.Query;
            header.QDCOUNT = 0;

            questions = new List<Question>();
        }

        public void AddQuestion(Question question)
        {
            questions.Add(question);
        }

        public byte[] Data
        {
            get
            {
                var data=new List<byte>();
                // QDCOUNT is set from the list each time Data is read, so the header count matches
                // the questions that follow it.
                header.QDCOUNT = (UInt16) questions.Count;
                data.AddRange(header.Data);
                foreach (Question question in questions)
                    data.AddRange(question.Data);

                return data.ToArray();
            }
        }
    }
}
