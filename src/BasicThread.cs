/*
 * Abstract base for a worker with start and stop entry points, holding its room name, display
 * texts and display limits as protected fields.
 */
using System;

namespace BilibiliThanksBLL
{
    abstract class BasicThread
    {
        protected bool isRunning;
        protected String roomName;
        protected String noThanksString;
        protected String thanksString;
        protected int showSecond;
        protected int showSize;
        protected bool isNoThanks;

        public abstract void start();

        public abstract void stop();
    }
}
